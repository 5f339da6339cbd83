/*
 * Runs a dolphin pod review, either as an interactive camera mode or as a timed unattended capture
 * that ends the application with an exit code. Capture builds a DolphinBayReview object with its
 * own copied camera, hides the main camera and resets every dolphin. The interactive path stops
 * there and leaves LateUpdate to frame the pod and read keys. The unattended path samples the pod
 * each step, saves screenshots and a result line, then quits. OnDestroy gives the MainCamera tag
 * and rendering back to the original camera.
 */
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace DradeRa.Aquatic
{
    [DefaultExecutionOrder(32001)]
    public sealed class DolphinBayReview : MonoBehaviour
    {
        /// <summary>
        /// Lead dolphin: the beach view is placed in its local space, its route time picks that
        /// view during the unattended run, and its counters go into the result line.
        /// </summary>
        private DolphinBayController dolphin;
        private DolphinBayController[] pod;
        private Camera original, review;
        private bool interactive, beachView;

        public static System.Collections.IEnumerator Capture(bool interactive)
        {
            // When the review is not interactive and an AquaticRoamingAgent exists, the whole
            // review goes to AquaticRoamingReview with the path after -dolphinReview or a default
            // folder, and this coroutine ends once that one finishes.
            if (!interactive && Object.FindFirstObjectByType<AquaticRoamingAgent>())
            {
                var arguments = System.Environment.GetCommandLineArgs();
                int argument = System.Array.IndexOf(arguments, "-dolphinReview");
                string compatibilityPath = argument >= 0 && argument + 1 < arguments.Length
                    ? arguments[argument + 1] : Path.Combine(Application.persistentDataPath, "AquaticRoamingReview");
                yield return AquaticRoamingReview.Capture(compatibilityPath, true, 2400f);
                yield break;
            }
            var dolphin = Object.FindFirstObjectByType<DolphinBayController>();
            if (!dolphin) throw new System.InvalidOperationException("Dolphin bay is missing from shipping scene.");
            var owner = new GameObject("Dolphin Bay Review").AddComponent<DolphinBayReview>();
            owner.dolphin = dolphin;
            owner.pod = Object.FindObjectsByType<DolphinBayController>(FindObjectsSortMode.None);
            owner.interactive = interactive;
            owner.original = Camera.main;
            owner.review = owner.gameObject.AddComponent<Camera>();
            owner.review.CopyFrom(owner.original);
            owner.review.GetUniversalAdditionalCameraData().renderPostProcessing =
                owner.original.GetUniversalAdditionalCameraData().renderPostProcessing;
            // Untagging and disabling the original makes Camera.main resolve to the review camera
            // until OnDestroy reverses both steps.
            owner.original.tag = "Untagged"; owner.original.enabled = false;
            owner.review.tag = "MainCamera"; owner.review.fieldOfView = 48f;
            Object.FindFirstObjectByType<FantasyDayNightController>()?.SetTimeOfDay(11.0f);
            foreach (var d in owner.pod) d.ResetForReview();
            if (interactive)
            {
                Debug.Log("DOLPHIN_INTERACTIVE_REVIEW ready=True escapeReturnsToGame=True");
                yield break;
            }
            string[] noninteractiveArguments = System.Environment.GetCommandLineArgs();
            int reviewArgument = System.Array.IndexOf(noninteractiveArguments, "-dolphinReview");
            // A value after -dolphinReview that starts with a dash is treated as another switch,
            // so the default folder is used instead.
            string path = reviewArgument >= 0 && reviewArgument + 1 < noninteractiveArguments.Length
                && !noninteractiveArguments[reviewArgument + 1].StartsWith("-")
                ? noninteractiveArguments[reviewArgument + 1] : Path.Combine(Application.persistentDataPath, "DolphinReview");
            Directory.CreateDirectory(path);
            // The run lasts 245 game seconds; at timeScale 3 each 0.35 s realtime wait advances
            // roughly 1.05 game seconds, so about 230 screenshots are written.
            float end = Time.time + 245f;
            int frame = 0;
            bool apex = false, depleted = false, replenished = false;
            float maximumDistance = 0.0f;
            int samples = 0, coastal = 0, submerged = 0;
            var catches = new System.Collections.Generic.HashSet<RespawningCatchableFish>();
            Time.timeScale = 3.0f;
            while (Time.time < end)
            {
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(path, string.Format("{0:D4}.png", frame++)));
                foreach (var d in owner.pod)
                {
                    apex |= d.Airborne;
                    maximumDistance = Mathf.Max(maximumDistance, d.BeachDistance);
                    samples++;
                    if (d.IsCoastalVisit) coastal++;
                    // Each dolphin adds one sample per step, so samples equals pod size times
                    // steps; a swimmer below world height 8.25 counts as submerged.
                    if (d.Swimmer.position.y < 8.25f) submerged++;
                    if (d.LastCaughtFish)
                    {
                        catches.Add(d.LastCaughtFish);
                        if (!d.LastCaughtFish.IsAvailable) depleted = true;
                    }
                }
                foreach (var fish in catches) if (fish && fish.IsAvailable) replenished = true;
                // From 35 to 195 seconds of the lead dolphin's route, the camera uses the beach
                // view.
                owner.beachView = dolphin.RouteTime > 35f && dolphin.RouteTime < 195f;
                yield return new WaitForSecondsRealtime(0.35f);
            }
            Time.timeScale = 1.0f;
            // The mechanics check needs a breach, exactly three dolphins with at least three
            // exits, three entries and a water sample each, and no beach distance over 100. For
            // example, 600 samples allow at most 209 coastal ones and need at least 211 submerged
            // ones.
            bool standaloneMechanicsPass = apex && owner.pod.Length == 3
                && owner.pod.All(d => d.Exits >= 3 && d.Entries >= 3 && d.SampledWater)
                && maximumDistance <= 100f && coastal / (float)samples < 0.35f
                && submerged / (float)samples > 0.35f;
            bool passed = standaloneMechanicsPass && depleted && replenished;
            string result = $"DOLPHIN_STANDALONE_REVIEW pass={passed} frames={frame} exits={dolphin.Exits} entries={dolphin.Entries} water={dolphin.SampledWater} maxBeachDistance={maximumDistance:F2} coastalFraction={coastal / (float)samples:F3} submergedFraction={submerged / (float)samples:F3} eatenFish={catches.Count} depleted={depleted} replenished={replenished}";
            File.WriteAllText(Path.Combine(path, "result.txt"), result);
            Debug.Log(result);
            yield return new WaitForSecondsRealtime(2.0f);
            // The exit code is 0 on a pass and 31 on a failure.
            Application.Quit(passed ? 0 : 31);
        }
        private void LateUpdate()
        {
            if (!dolphin || !review) return;
            Vector3 center = Vector3.zero; foreach (var d in pod) center += d.Swimmer.position; center /= pod.Length;
            // The beach view ignores the pod: both the look point and the camera position are
            // fixed points in the lead dolphin's local space.
            if (beachView) { center = dolphin.transform.TransformPoint(new Vector3(-45f,0,-10f)); review.transform.position = dolphin.transform.TransformPoint(new Vector3(5f,5f,20f)); }
            else review.transform.position = center + dolphin.transform.rotation*new Vector3(8f,5f,-12f);
            review.transform.LookAt(center + Vector3.up*0.2f);
            if (interactive && Input.GetKeyDown(KeyCode.B)) beachView = !beachView;
            if (interactive && Input.GetKeyDown(KeyCode.Escape)) Destroy(gameObject);
        }
        private void OnGUI()
        {
            if (!interactive) return;
            GUI.Label(new Rect(24f,155f,850f,35f),"Dolphin pod • B switches beach / follow view • Esc returns to play");
        }
        private void OnDestroy()
        {
            if (!original) return;
            original.tag = "MainCamera"; original.enabled = true;
        }
    }
}
