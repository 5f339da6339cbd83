/*
 * Runs an automated rabbit soak test in the CartoonDargonVerySmall scene, but only when the
 * process is started with the review flag. Install creates a persistent host before the first
 * scene loads. Start loads the scene and steps Capture, which gives 90 seconds of game time to the
 * twelve rabbits. Capture hides the scene's own UI, cameras and listeners, follows one rabbit with
 * its own camera, and measures ground contact, foot sliding, roaming radius and activity. It also
 * writes screenshots, a CSV trace and a Result.txt verdict. Any exception, including a failed
 * verdict, becomes Failure.txt and exit code 1.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace DradeRa.Creatures.Rabbits
{
    public sealed class RabbitWorldReview : MonoBehaviour
    {
        /// <summary>
        /// This flag turns the review on, and the argument that follows it is the output directory.
        /// </summary>
        private const string Argument = "-woodlandRabbitReview";

        /// <summary>
        /// BeforeSceneLoad makes the host exist before any scene object wakes, so it does not
        /// depend on scene contents.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            if (!System.Environment.GetCommandLineArgs().Contains(Argument))
            {
                return;
            }

            DradeRaSave.BeginIsolatedContractTest("WoodlandRabbits");
            var host = new GameObject("Woodland Rabbit Review");
            // The host must survive the LoadSceneAsync in Start, or the coroutine would die with
            // the old scene.
            DontDestroyOnLoad(host);
            host.AddComponent<RabbitWorldReview>();
        }

        private IEnumerator Start()
        {
            var args = System.Environment.GetCommandLineArgs();
            var directory = args[Array.IndexOf(args, Argument) + 1];
            Directory.CreateDirectory(directory);
            // Keeps frames and Time.time advancing when the window is unfocused, so an unattended
            // run cannot stall.
            Application.runInBackground = true;
            if (SceneManager.GetActiveScene().name != "CartoonDargonVerySmall")
            {
                yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            }

            // Waits one frame after loading so the new scene's objects have initialised before
            // Capture searches for them.
            yield return null;
            var routine = Capture(directory, 90f);
            // C# forbids yield return inside a try that has a catch, so this loop advances the
            // routine inside the try and yields its value outside it.
            while (true)
            {
                bool moved;
                object current = null;
                try
                {
                    moved = routine.MoveNext();
                    if (moved) current = routine.Current;
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    File.WriteAllText(Path.Combine(directory, "Failure.txt"), exception.ToString());
                    // A non-zero exit code lets an external runner see the failure without parsing
                    // files.
                    Application.Quit(1);
                    yield break;
                }

                if (!moved) break;
                yield return current;
            }

            // Without this second flag the game keeps running after the review so the scene can be
            // inspected.
            if (args.Contains("-rabbitReviewQuit"))
            {
                yield return null;
                Application.Quit(0);
            }
        }

        /// <summary>
        /// Must run as a coroutine. The duration is measured in Time.time, which follows the time
        /// scale forced below. The run fails by throwing after its files are written.
        /// </summary>
        public static IEnumerator Capture(string directory, float seconds)
        {
            Directory.CreateDirectory(directory);
            var rabbits = Object.FindObjectsByType<RabbitRoamer>(FindObjectsSortMode.None).OrderBy(r => r.name).ToArray();
            // Rabbits are sorted by name so that shot groups and CSV rows refer to the same
            // rabbits on every run.
            if (rabbits.Length != 12) throw new InvalidOperationException("Expected twelve Haven rabbits");
            foreach (var script in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                // The match is by type name, so this file needs no compile-time reference to those
                // classes.
                if (script.GetType().Name == "MissionTimelineController" || script.GetType().Name == "DradeRaplayHud")
                {
                    script.StopAllCoroutines();
                    script.enabled = false;
                }
            }
            // Restores real-speed game time so the simulated duration matches the intended one.
            Time.timeScale = 1f;
            foreach (var overlay in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)) overlay.enabled = false;
            foreach (var existing in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None)) existing.enabled = false;
            foreach (var listener in Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None)) listener.enabled = false;
            var cameraObject = new GameObject("Rabbit Review Camera");
            var camera = cameraObject.AddComponent<Camera>();
            camera.tag = "MainCamera";
            camera.nearClipPlane = 0.03f;
            camera.farClipPlane = 1500f;
            camera.fieldOfView = 42f;
            camera.clearFlags = CameraClearFlags.Skybox;
            cameraObject.AddComponent<AudioListener>();
            // Looked up and invoked by reflection. If the controller or its method is absent, the
            // ?. chain skips it and the lighting stays as loaded.
            var day = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
                .FirstOrDefault(b => b.GetType().Name == "FantasyDayNightController");
            day?.GetType().GetMethod("SetTimeOfDay")?.Invoke(day, new object[] { 10f });
            // The camera frames one rabbit, but probes read the skinned pose of all twelve, so
            // off-screen animators must not be culled.
            foreach (var rabbit in rabbits) rabbit.Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Single throws unless each rabbit has exactly one child skinned renderer whose name
            // ends in LOD0.
            var bodyRenderers = rabbits.Select(r => r.GetComponentsInChildren<SkinnedMeshRenderer>()
                .Single(s => s.name.EndsWith("LOD0"))).ToArray();
            var probes = bodyRenderers.Select(r => new RabbitSkinProbe(r)).ToArray();
            var terrain = Terrain.activeTerrains;
            var started = Time.time;
            var nextSample = Time.time;
            // The first screenshot comes after 5 s and the rest come 3 s apart, so the sixteen
            // shots end near 50 s, well inside 90 s.
            var nextCapture = Time.time + 5f;
            var lastProgress = Time.realtimeSinceStartup;
            var minGap = float.PositiveInfinity;
            var maxAirGap = 0f;
            var maxRadius = 0f;
            var maxPlantedSlide = 0f;
            var previous = rabbits.Select(r => r.transform.position).ToArray();
            var previousPhase = new float[rabbits.Length];
            var previousHop = new bool[rabbits.Length];
            var trace = new StringBuilder("seconds,name,hops,grazes,distance,phase,rootY,bottomGap,behaviour,motion\n");
            var shot = 0; var samples = 0; var navigable = true; var finite = true;
            while (Time.time - started < seconds)
            {
                if (Time.realtimeSinceStartup - lastProgress > 10f)
                {
                    File.WriteAllText(Path.Combine(directory, "Progress.txt"),
                        $"simulationSeconds={Time.time - started:F2} timeScale={Time.timeScale} samples={samples}");
                    lastProgress = Time.realtimeSinceStartup;
                }

                // Shots 0–3 film rabbit 0, 4–7 rabbit 3, 8–11 rabbit 6 and 12–15 rabbit 9. After
                // 16 shots the expression gives min(12, 11), so the camera follows rabbit 11.
                var group = Mathf.Min((shot / 4) * 3, rabbits.Length - 1);
                var subject = rabbits[group];
                var look = subject.transform.position + Vector3.up * 0.28f;
                camera.transform.position = look + subject.transform.right * 1.65f + Vector3.up * 0.55f - subject.transform.forward * 0.30f;
                camera.transform.LookAt(look);
                for (var i = 0; i < rabbits.Length; i++)
                {
                    var r = rabbits[i];
                    // Root movement between two consecutive hopping frames counts as sliding only
                    // when both frames sit in the same planted window, below phase 0.2 or above
                    // 0.73.
                    if (r.IsHopping && previousHop[i] && ((r.HopPhase < .2f && previousPhase[i] < .2f) || (r.HopPhase > .73f && previousPhase[i] > .73f)))
                        maxPlantedSlide = Mathf.Max(maxPlantedSlide, Vector3.Distance(previous[i], r.transform.position));
                    previous[i] = r.transform.position;
                    previousPhase[i] = r.HopPhase;
                    previousHop[i] = r.IsHopping;
                }
                // Samples are taken every 0.25 s, about 360 over a 90 s run. Each sample adds one
                // CSV row per rabbit.
                if (Time.time >= nextSample)
                {
                    nextSample = Time.time + .25f;
                    samples++;
                    for (var i = 0; i < rabbits.Length; i++)
                    {
                        var r = rabbits[i];
                        navigable &= r.HasNavigation;
                        // sqrMagnitude turns NaN or infinity in any coordinate into a non-finite
                        // value, so one bad position clears the flag for the whole run.
                        finite &= float.IsFinite(r.transform.position.sqrMagnitude);
                        maxRadius = Mathf.Max(maxRadius, Vector3.Distance(r.transform.position, r.Home));
                        var bottom = float.PositiveInfinity;
                        var lowest = r.transform.position;
                        foreach (var p in probes[i].Measure())
                        {
                            // Finds the lowest skin point along the rabbit's own up axis. The gap
                            // itself is then taken vertically in world Y at that point.
                            var height = Vector3.Dot(p - r.transform.position, r.transform.up);
                            if (height < bottom) { bottom = height; lowest = p; }
                        }
                        // A negative value means skin below the terrain surface.
                        bottom = lowest.y - GroundHeight(terrain, lowest);
                        minGap = Mathf.Min(minGap, bottom);
                        // Counted only while hopping, because the pass needs some hop to lift the
                        // lowest skin point more than 0.035 above ground.
                        if (r.IsHopping) maxAirGap = Mathf.Max(maxAirGap, bottom);
                        trace.AppendLine(FormattableString.Invariant(
                            $"{Time.time - started:F2},{r.name},{r.Hops},{r.Grazes},{r.DistanceTravelled:F3},{r.HopPhase:F3},{r.transform.position.y:F3},{bottom:F4},{r.Behaviour},{r.Motion}"));
                    }
                }
                // These positions override the follow camera for this frame only; the next frame
                // puts it back.
                if (Time.time >= nextCapture && shot < 16)
                {
                    var which = shot % 4;
                    // The offsets are, in order: a wide context view (6 right, 3 up), then front,
                    // side and back views at 1.8. Each gets the extra 0.38 lift below.
                    var offsets = new[] { subject.transform.right * 6f + Vector3.up * 3f, subject.transform.forward * 1.8f, subject.transform.right * 1.8f, -subject.transform.forward * 1.8f };
                    camera.transform.position = look + offsets[which] + Vector3.up * .38f;
                    camera.transform.LookAt(look);
                    // Files are named Group1_Context through Group4_Back.
                    ScreenCapture.CaptureScreenshot(Path.Combine(directory, $"Group{shot / 4 + 1}_{new[] { "Context", "Front", "Side", "Back" }[which]}.png"));
                    shot++;
                    nextCapture = Time.time + 3f;
                }
                yield return null;
            }
            // The run passes only if every check holds: radius under 5.3, no skin deeper than
            // 0.045 below ground, slide under 0.002 per frame, and every rabbit with at least 5
            // hops, 1 graze and more than 2 units travelled.
            var pass = finite && navigable && maxRadius < 5.3f && minGap > -.045f && maxAirGap > .035f && maxPlantedSlide < .002f
                && rabbits.All(r => r.Hops >= 5 && r.DistanceTravelled > 2f && r.Grazes >= 1);
            var result = FormattableString.Invariant(
                $"RABBIT_RUNTIME pass={pass} seconds={seconds} rabbits={rabbits.Length} samples={samples} navigable={navigable} finite={finite} minSkinGroundGap={minGap:F4} maxHopGroundGap={maxAirGap:F4} maxHomeRadius={maxRadius:F3} maxPlantedRootSlide={maxPlantedSlide:F5}\n")
                + string.Join("\n", rabbits.Select(r => $"{r.name} hops={r.Hops} grazes={r.Grazes} travel={r.DistanceTravelled:F2}"));
            File.WriteAllText(Path.Combine(directory, "Result.txt"), result);
            File.WriteAllText(Path.Combine(directory, "Trajectories.csv"), trace.ToString());
            Debug.Log(result);
            // Thrown after both files are written, so a failing run leaves its evidence and Start
            // still reports it as a failure.
            if (!pass) throw new InvalidOperationException(result);
        }

        /// <summary>
        /// Returns the height of the first terrain whose XZ rectangle contains the point.
        /// SampleHeight is relative to the terrain's origin, so its Y is added back. A point over
        /// no terrain, or an empty array, throws.
        /// </summary>
        private static float GroundHeight(Terrain[] terrains, Vector3 p)
        {
            foreach (var t in terrains)
            {
                var local = p - t.transform.position;
                var size = t.terrainData.size;
                if (local.x >= 0 && local.z >= 0 && local.x < size.x && local.z < size.z)
                    return t.SampleHeight(p) + t.transform.position.y;
            }
            throw new InvalidOperationException("Rabbit left all terrain surfaces");
        }
    }
}
