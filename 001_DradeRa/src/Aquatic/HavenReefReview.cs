/*
 * Reviews the Haven reef by moving the main camera itself among four fixed views around the reef
 * root, either on key presses or in a timed unattended run that ends the application. Capture
 * records the camera's position, rotation, field of view and near clip before changing them, and
 * OnDestroy puts those back. Unattended, it takes 48 samples that check reef creatures for
 * movement, depth and clear swim paths. It saves a screenshot per sample and a result line, then
 * quits with a status code.
 */
using DradeRa.Atmosphere;
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace DradeRa.Aquatic
{
    [DefaultExecutionOrder(32001)]
    public sealed class HavenReefReview : MonoBehaviour
    {
        /// <summary>
        /// cameraView is the same camera as original, not a copy, so every change to it lands on
        /// the main camera until OnDestroy restores the saved values.
        /// </summary>
        Camera original, cameraView; Vector3 originalPosition; Quaternion originalRotation; float originalFov, originalNear;
        Transform reef; int view; bool interactive;

        public static System.Collections.IEnumerator Capture(bool interactive)
        {
            var root = GameObject.Find("Generated/Shoreline/Haven Living Reef");
            if (!root) throw new InvalidOperationException("Shipping reef missing.");
            var owner = new GameObject("Haven Reef Review").AddComponent<HavenReefReview>();
            // Interactive mode starts on view 1; the unattended run starts on view 0.
            owner.reef = root.transform; owner.interactive = interactive; owner.view = interactive ? 1 : 0;
            owner.original = Camera.main; owner.cameraView = owner.original;
            owner.originalPosition = owner.original.transform.position; owner.originalRotation = owner.original.transform.rotation;
            owner.originalFov = owner.original.fieldOfView; owner.originalNear = owner.original.nearClipPlane;
            owner.cameraView.fieldOfView = 58f; owner.cameraView.nearClipPlane = 0.025f;
            FindFirstObjectByType<FantasyDayNightController>()?.SetTimeOfDay(11f);
            if (interactive) { Debug.Log("HAVEN_REEF_INTERACTIVE_READY"); yield break; }
            string[] arguments = System.Environment.GetCommandLineArgs();
            int reviewArgument = Array.IndexOf(arguments, "-reefReview");
            string path = reviewArgument >= 0 && reviewArgument + 1 < arguments.Length ? arguments[reviewArgument + 1] : Path.Combine(Application.persistentDataPath, "HavenReefReview");
            Directory.CreateDirectory(path);
            ReefCreatureMotion[] creatures = root.GetComponentsInChildren<ReefCreatureMotion>();
            Vector3[] start = creatures.Select(c => c.transform.position).ToArray();
            bool submerged = true, clearRoutes = true; float movement = 0;
            for (int frame = 0; frame < 48; frame++)
            {
                // Integer division gives 12 samples per view: samples 0 to 11 use view 0, 12 to 23
                // use view 1, and so on up to view 3.
                owner.view = frame / 12;
                yield return new WaitForSecondsRealtime(0.5f);
                yield return new WaitForEndOfFrame();
                for (int i = 0; i < creatures.Length; i++)
                {
                    // movement keeps the largest distance that any creature has moved from its
                    // starting position.
                    movement = Mathf.Max(movement, Vector3.Distance(start[i], creatures[i].transform.position));
                    // A single renderer bound reaching 10.2 or higher turns submerged false for
                    // the rest of the run.
                    submerged &= creatures[i].GetComponentsInChildren<Renderer>().All(r => r.bounds.max.y < 10.2f);
                    // Only swimming creatures are probed: a small sphere at their first renderer's
                    // bounds center must touch no non-trigger collider inside the reef hierarchy.
                    if (creatures[i].Behaviour == ReefCreatureMotion.Motion.Swim)
                        clearRoutes &= !Physics.OverlapSphere(creatures[i].GetComponentInChildren<Renderer>().bounds.center, .065f, ~0, QueryTriggerInteraction.Ignore)
                            .Any(c => c.transform.IsChildOf(root.transform));
                }
                ScreenCapture.CaptureScreenshot(Path.Combine(path, $"{frame:D3}.png"));
            }
            // A pass needs exactly 29 creatures and a largest displacement over one unit; the run
            // exits with 0 on a pass and 34 otherwise.
            bool pass = creatures.Length == 29 && movement > 1f && submerged && clearRoutes;
            string result = $"HAVEN_REEF_STANDALONE pass={pass} creatures={creatures.Length} movement={movement:F3} submerged={submerged} clearRoutes={clearRoutes} views=4";
            File.WriteAllText(Path.Combine(path, "Result.txt"), result); Debug.Log(result);
            yield return new WaitForSecondsRealtime(2); Application.Quit(pass ? 0 : 34);
        }
        void LateUpdate()
        {
            if (!reef || !cameraView) return;
            if (interactive)
            {
                if (Input.GetKeyDown(KeyCode.C)) view = (view + 1) % 4;
                if (Input.GetKeyDown(KeyCode.Escape)) { Destroy(gameObject); return; }
            }
            Vector3 from, to;
            if (view == 1) { from = new Vector3(-7.1f, 6.95f, -6.2f); to = new Vector3(-5.4f, 6.6f, -3.7f); }
            else if (view == 2) { from = new Vector3(1.2f, 7.0f, -1.9f); to = new Vector3(0, 7.3f, 0); }
            else if (view == 3) { from = new Vector3(0, 23, -13); to = new Vector3(0, 6.4f, 0); }
            else { from = new Vector3(0, 7.1f, -5.8f); to = new Vector3(0, 6.8f, 1); }
            // The views are given in the reef's local space, so they follow the reef root's
            // placement, and the camera is enabled again every frame.
            cameraView.transform.position = reef.TransformPoint(from); cameraView.transform.LookAt(reef.TransformPoint(to)); cameraView.enabled = true;
        }
        void OnGUI() { if (interactive) GUI.Label(new Rect(24, 155, 700, 35), "Haven living reef • C: next view • Esc: return to play"); }
        void OnDestroy()
        {
            if (!original) return; original.transform.SetPositionAndRotation(originalPosition, originalRotation);
            original.fieldOfView = originalFov; original.nearClipPlane = originalNear;
        }
    }
}
