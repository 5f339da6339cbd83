/*
 * Runs an automated check of the player's arrival at a shelter when launched with a flag, then
 * quits with exit code 0 or 1. Install acts only when -havenEntryReview is followed by an output
 * folder; it starts an isolated save test, clears progress and creates a persistent object
 * carrying this component. Start steps the Run coroutine by hand so any exception is written to
 * Failure.txt; otherwise Result.txt is written. Run loads the scene twice, checking spawn
 * position, grounding and mute and taking a capture each time. On the first load it also drives
 * the controller's private camera code through reflection.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using DradeRa.Atmosphere;
using DradeRa.Weather;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.EntryReview
{
    /// <summary>Actual entry, two isolated loads, and a controlled bounded orbit.</summary>
    public sealed class HavenEntryReview : MonoBehaviour
    {
        /// <summary>
        /// Absolute output folder set by Install from the argument after the flag; failure and
        /// result files and the captures go here.
        /// </summary>
        string output;
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            var args = System.Environment.GetCommandLineArgs();
            var i = Array.IndexOf(args, "-havenEntryReview");
            if (i < 0) return;
            // A trailing flag with no path throws at startup instead of running with nowhere to
            // write.
            if (i + 1 >= args.Length) throw new ArgumentException("Entry review output required.");
            DradeRaSave.BeginIsolatedContractTest("HavenEntryReview");
            // Progress is cleared here so load 0 is a fresh entry; MarkProgress after load 0 makes
            // load 1 a returning entry.
            DradeRaSave.ClearKnownProgress();
            var go = new GameObject("Isolated Haven Entry Review");
            // Keeps the reviewer alive across the two scene loads that Run performs.
            DontDestroyOnLoad(go);
            go.AddComponent<HavenEntryReview>().output = Path.GetFullPath(args[i + 1]);
        }

        IEnumerator Start()
        {
            Application.runInBackground = true;
            Directory.CreateDirectory(output);
            var run = Run();
            var failed = false;
            while (true)
            {
                bool next;
                object current = null;
                // C# forbids yield inside a try that has a catch, so only MoveNext sits in the
                // try; this lets the catch see exceptions Run throws between yields.
                try
                {
                    next = run.MoveNext();
                    if (next) current = run.Current;
                }
                catch (Exception error)
                {
                    File.WriteAllText(Path.Combine(output, "Failure.txt"), error.ToString());
                    Debug.LogException(error);
                    failed = true;
                    break;
                }
                if (!next) break;
                // Yielding Run's current value outside the try lets Unity wait on scene loads,
                // delays and captures as usual.
                yield return current;
            }
            if (!failed) File.WriteAllText(Path.Combine(output, "Result.txt"),
                "PASS: real fresh and returning entry centred; settled on terrain; furniture clear; 108 camera requests / 864 frames inside; quiet audio. Controlled camera requests, no manual travel proof.\n");
            // The exit code reports the outcome: 1 after a caught exception, 0 otherwise.
            Application.Quit(failed ? 1 : 0);
        }

        IEnumerator Run()
        {
            for (var load = 0; load < 2; load++)
            {
                yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
                // Fixed delay before measuring; nothing here polls for readiness.
                yield return new WaitForSeconds(6f);
                // If an object is missing, the access fails, and Start's catch turns that into
                // Failure.txt.
                var pavilion = GameObject.Find("Haven Rain Pavilion").transform;
                var player = GameObject.FindGameObjectWithTag("Player");
                var controller = player.GetComponent<WowDragonController>();
                var body = player.GetComponent<Collider>();
                // Picks the drawn terrain tile whose XZ rectangle holds the pavilion, with lower
                // edges inclusive and upper edges exclusive, so a point on a shared edge belongs
                // to one tile. If none matches, terrain is null and the height sample below
                // throws.
                var terrain = Array.Find(Terrain.activeTerrains, t => t.drawHeightmap
                    && pavilion.position.x >= t.transform.position.x && pavilion.position.z >= t.transform.position.z
                    && pavilion.position.x < t.transform.position.x + t.terrainData.size.x
                    && pavilion.position.z < t.transform.position.z + t.terrainData.size.z);
                // SampleHeight is relative to the terrain's origin, so the terrain's y position is
                // added to get world height.
                var floor = terrain.SampleHeight(player.transform.position) + terrain.transform.position.y;
                // Only horizontal distance counts: an offset of (0.1, 2, 0.1) drops its height and
                // measures about 0.141, which passes.
                Require(Vector3.ProjectOnPlane(player.transform.position - pavilion.position, Vector3.up).magnitude < 0.15f,
                    "actual entry stays at pavilion centre load=" + load);
                Require(controller.IsOnGround && Mathf.Abs(body.bounds.min.y - floor) < 0.18f,
                    "entry settles on terrain rather than bench load=" + load);
                // Exact comparison: any nonzero listener volume fails.
                Require(AudioListener.volume == 0f, "entry review remains muted");
                FantasyDayNightController.Active.SetTimeOfDay(9f);
                yield return new WaitForSeconds(1f);
                yield return HavenWeatherReview.Capture(Camera.main, output, "Entry-" + load);
                if (load == 0)
                {
                    // Disabling the controller stops Unity calling its update methods, so only the
                    // explicit UpdateCamera calls below move the camera.
                    controller.enabled = false;
                    var type = typeof(WowDragonController);
                    var targetMethod = type.GetMethod("CalculateCameraTarget", Private);
                    var roofMethod = type.GetMethod("TryGetCameraShelterRoof", Private);
                    var footprint = type.GetMethod("CameraFootprintHasRoof", Private);
                    var update = type.GetMethod("UpdateCamera", Private);
                    // 12 yaws × 3 pitches × 3 distances = 108 requests, each held 8 frames = 864
                    // frames, the counts in the log and result text.
                    for (var yaw = 0; yaw < 360; yaw += 30)
                    foreach (var pitch in new[] { -10f, 15f, 50f })
                    foreach (var distance in new[] { 2f, 6f, 14f })
                    {
                        type.GetField("yaw", Private).SetValue(controller, (float)yaw);
                        type.GetField("pitch", Private).SetValue(controller, pitch);
                        controller.cameraDistance = distance;
                        for (var frame = 0; frame < 8; frame++)
                        {
                            // 0.0166666679 seconds is one 60 Hz frame step.
                            update.Invoke(controller, new object[] { .0166666679f });
                            var target = (Vector3)targetMethod.Invoke(controller, null);
                            // args[1] is the out slot; after Invoke it holds the roof collider,
                            // which the footprint check then receives.
                            var args = new object[] { target, null };
                            Require((bool)roofMethod.Invoke(controller, args), "entry target remains sheltered");
                            // Index 3 starts at 0 and is read back after Invoke as the height the
                            // method wrote; the camera must sit at least 0.3 below it.
                            var footprintArgs = new object[] { target, Camera.main.transform.position, (Collider)args[1], 0f };
                            // Back-face hits are switched on only for this call and restored in
                            // finally, even if Invoke throws.
                            var previous = Physics.queriesHitBackfaces;
                            bool centred;
                            try { Physics.queriesHitBackfaces = true; centred = (bool)footprint.Invoke(controller, footprintArgs); }
                            finally { Physics.queriesHitBackfaces = previous; }
                            Require(centred && Camera.main.transform.position.y <= (float)footprintArgs[3] - .3f
                                && Vector3.Distance(target, Camera.main.transform.position) > .5f,
                                "entry orbit remains inside with useful distance");
                            // Each of the 8 updates for a request gets its own frame.
                            yield return null;
                        }
                    }
                    DradeRaSave.MarkProgress();
                }
            }
            Debug.Log("HAVEN_ENTRY_REVIEW PASS actualSpawn=True actorRelocated=False loads=2 orbitRequests=108 frames=864");
        }

        /// <summary>
        /// A failed check throws, which ends Run; Start catches it and writes the message to
        /// Failure.txt.
        /// </summary>
        static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }
    }
}
