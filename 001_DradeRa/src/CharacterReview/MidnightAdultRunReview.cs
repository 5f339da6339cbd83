/*
 * Runs an A/B review of a dragon's Adult run animation, and only when the command line carries the
 * flag. Install creates a persistent host and an isolated save before the first scene loads. Start
 * loads the review scene, finds the player and pilot, and retries until the Adult stage is
 * selected. ConfigureStage swaps the native Run clip for a candidate through an override
 * controller, which F7 toggles. ConfigureStage runs again whenever the player's visual animator
 * changes. LateUpdate places a side camera when F9 enables it, OnGUI draws a status box, and
 * ReleaseOverride puts the baseline controller back.
 */
using System;
using System.Linq;
using System.Collections;
using DradeRa.Creatures.Dragonettes;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.CharacterReview
{
    /// <summary>
    /// An execution order of 400 runs this component's Update and LateUpdate after default-order
    /// scripts, so its camera placement is written last.
    /// </summary>
    [DefaultExecutionOrder(400)]
    public sealed class MidnightAdultRunReview : MonoBehaviour
    {
        public const string Flag = "-midnightAdultRunReview";
        WowDragonController player;
        MidnightMovementPilot pilot;
        Animator animator;
        RuntimeAnimatorController baseline;
        AnimatorOverrideController revised;
        /// <summary>
        /// Starts true, so the revised clip is the first one shown.
        /// </summary>
        bool candidate = true;
        bool sideView;
        GUIStyle style;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            if (!System.Environment.GetCommandLineArgs().Contains(Flag)) return;
            DradeRaSave.BeginIsolatedContractTest("MidnightAdultRunReview");
            var host = new GameObject("Midnight Five-Stage Run A-B Review");
            DontDestroyOnLoad(host);
            host.AddComponent<MidnightAdultRunReview>();
        }

        IEnumerator Start()
        {
            Application.runInBackground = true;
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSeconds(3f);
            var root = GameObject.Find("DragonOrigin/Dragon");
            player = root ? root.GetComponent<WowDragonController>() : null;
            pilot = root ? root.GetComponent<MidnightMovementPilot>() : null;
            if (!player || !pilot) { Debug.LogError("MIDNIGHT_RUN_REVIEW missing player or pilot"); enabled = false; yield break; }
            var deadline = Time.realtimeSinceStartup + 15f;
            while (!pilot.SelectStage(DragonetteDevelopmentStage.Adult) && Time.realtimeSinceStartup < deadline) yield return null;
            // The loop can also end at the deadline, so the stage is checked again here.
            if (pilot.Stage != DragonetteDevelopmentStage.Adult)
            { Debug.LogError("MIDNIGHT_RUN_REVIEW could not select grounded Adult"); enabled = false; yield break; }
            ConfigureStage();
        }

        void ConfigureStage()
        {
            // Restores and destroys any override from the previous animator before a new one is
            // built.
            ReleaseOverride();
            animator = player.visualAnimator;
            var candidateClip = Resources.Load<AnimationClip>("Midnight" + pilot.Stage + "RunReview");
            if (!animator || !candidateClip)
            { Debug.LogError("MIDNIGHT_RUN_REVIEW missing " + pilot.Stage + " candidate"); return; }
            baseline = animator.runtimeAnimatorController;
            // The current state is captured so that the controller swap below resumes at the same
            // point instead of restarting.
            var state = animator.GetCurrentAnimatorStateInfo(0);
            var original = ResolveRun(animator);
            // Clip lengths must match within a millisecond: 0.8 against 0.8005 passes, while 0.8
            // against 0.81 throws.
            if (Mathf.Abs(original.length - candidateClip.length) > 0.001f)
                throw new InvalidOperationException("Stage comparison changes native Run duration.");
            // The indexer substitutes the candidate wherever the baseline controller uses the
            // native Run clip.
            revised = new AnimatorOverrideController(baseline) { [original] = candidateClip };
            animator.runtimeAnimatorController = candidate ? revised : baseline;
            animator.Play(state.fullPathHash, 0, state.normalizedTime);
            animator.Update(0f);
            Debug.Log("MIDNIGHT_RUN_REVIEW ready=True stage=" + pilot.Stage + " candidate=" +
                candidateClip.name + " baseline=" + original.name + " cycle=" + candidateClip.length.ToString("F3") +
                " controls=F6,F7,F9 isolatedSave=True");
        }

        /// <summary>
        /// Forces the animator into the Run state with both movement bools set, reads the single
        /// clip playing there, then restores the bools and the prior state.
        /// </summary>
        public static AnimationClip ResolveRun(Animator target)
        {
            var initial = target.GetCurrentAnimatorStateInfo(0);
            bool movingValue = target.GetBool("Moving"), runningValue = target.GetBool("Running");
            target.SetBool("Moving", true);
            target.SetBool("Running", true);
            target.Play("Run", 0, 0f);
            target.Update(0f);
            var clips = target.GetCurrentAnimatorClipInfo(0);
            // Rejects a Run state that plays more than one clip, such as a blend, or that could
            // not be entered.
            if (clips.Length != 1 || !target.GetCurrentAnimatorStateInfo(0).IsName("Run"))
                throw new InvalidOperationException("Stage comparison requires one exact Run motion.");
            var clip = clips[0].clip;
            target.SetBool("Moving", movingValue);
            target.SetBool("Running", runningValue);
            target.Play(initial.fullPathHash, 0, initial.normalizedTime);
            target.Update(0f);
            return clip;
        }

        void Update()
        {
            if (!player || !pilot) return;
            // A stage change swaps in a different visual animator, so the override is rebuilt for
            // it.
            if (player.visualAnimator != animator) ConfigureStage();
            if (!animator || !revised) return;
            if (Input.GetKeyDown(KeyCode.F7))
            {
                var state = animator.GetCurrentAnimatorStateInfo(0);
                candidate = !candidate;
                animator.runtimeAnimatorController = candidate ? revised : baseline;
                // Replays the captured state at its normalized time so the comparison stays in
                // phase.
                animator.Play(state.fullPathHash, 0, state.normalizedTime);
                animator.Update(0f);
                Debug.Log("MIDNIGHT_RUN_REVIEW candidate=" + candidate);
            }
            if (Input.GetKeyDown(KeyCode.F9)) sideView = !sideView;
        }

        void LateUpdate()
        {
            // Skipped unless the side view is on and the override still belongs to the current
            // animator.
            if (!sideView || !player || player.visualAnimator != animator || !player.cameraTransform) return;
            float height = MidnightMovementPilot.ReviewHeight(pilot.Stage);
            var focus = player.transform.position + Vector3.up * (height * 0.56f);
            // The camera sits to the player's right at no less than 3 units. For height 1 the
            // distance is max(3, 2.82) = 3, and for height 2 it is 5.64.
            player.cameraTransform.position = focus + player.transform.right * Mathf.Max(3f, height * 2.82f) + Vector3.up * 0.35f;
            player.cameraTransform.LookAt(focus);
        }

        void OnGUI()
        {
            if (!animator) return;
            style ??= new GUIStyle(GUI.skin.box) { fontSize = 18, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            bool ready = player && player.visualAnimator == animator;
            // UI scales up only above 1440 pixels wide. At 2880 the scale is 2, and the rect is
            // laid out in unscaled units by dividing screen sizes by it.
            float scale = Mathf.Max(1f, Screen.width / 1440f);
            var previous = GUI.matrix;
            // The finally block restores the GUI matrix even if drawing throws, so later GUI code
            // is not scaled.
            try
            {
                GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
                GUI.Box(new Rect(20f, Screen.height / scale - 108f, Mathf.Min(790f, Screen.width / scale - 40f), 88f),
                    ready ? "MIDNIGHT " + pilot.Stage.ToString().ToUpperInvariant() + " · " +
                    (candidate ? "REVISED BODY" : "ORIGINAL RUN") +
                    "\nF6 next age · Shift+F6 previous · F7 compare · F9 " + (sideView ? "gameplay" : "side") +
                    " camera · W + Shift to run\nReview only · isolated progress · other dragons unchanged"
                    : "Selecting stage comparison…", style);
            }
            finally { GUI.matrix = previous; }
        }

        void OnDestroy() { ReleaseOverride(); }

        void ReleaseOverride()
        {
            // The animator goes back to the baseline before the override is destroyed, so it is
            // never left pointing at a destroyed controller.
            if (animator && baseline) animator.runtimeAnimatorController = baseline;
            if (revised) Destroy(revised);
            revised = null;
            baseline = null;
        }
    }
}
