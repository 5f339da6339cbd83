/*
 * Runs an automated check of the scene's birds when the game is launched with a review flag,
 * writing a per-sample trace, pose screenshots and a pass/fail result to a chosen folder. Install
 * runs after the first scene load and creates a persistent object carrying this component. Its
 * Start loads the target scene, then steps either the full multi-bird check (Capture) or the
 * single floating-bird check (CaptureWaterPose). Any exception from either check becomes
 * Failure.txt and exit code 1. Ground supplies terrain height for the skin-gap measurement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using DradeRa.Creatures.Rabbits;

namespace DradeRa.Creatures.Birds
{
    public sealed class BirdWorldReview : MonoBehaviour
    {
        /// <summary>
        /// Enables the review, and also marks the command-line position of the output folder, which
        /// must be the very next argument.
        /// </summary>
        const string Argument = "-havenBirdReview";

        /// <summary>
        /// Runs once after the first scene has loaded and does nothing unless the flag is present;
        /// DontDestroyOnLoad keeps the object alive through the scene load in Start.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (!System.Environment.GetCommandLineArgs().Contains(Argument)) return;
            DradeRaSave.BeginIsolatedContractTest("HavenBirds");
            var go = new GameObject("Haven Bird Review");
            DontDestroyOnLoad(go);
            go.AddComponent<BirdWorldReview>();
        }

        IEnumerator Start()
        {
            var args = System.Environment.GetCommandLineArgs();
            // The folder path is read positionally, so a command line ending in the flag has
            // nothing after it and indexing throws.
            var output = args[Array.IndexOf(args, Argument) + 1];
            Directory.CreateDirectory(output);
            // Keeps frames advancing while the window is unfocused, so time-based sampling still
            // progresses.
            Application.runInBackground = true;
            if (SceneManager.GetActiveScene().name != "CartoonDargonVerySmall")
                yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            // One extra frame lets the freshly loaded scene's objects start before the routines
            // search for them.
            yield return null;
            var routine = args.Contains("-birdWaterPoseOnly")
                ? CaptureWaterPose(output)
                : Capture(output, 100);
            // The routine is advanced by hand because a C# iterator cannot yield inside a try that
            // has a catch; this lets any exception thrown inside the routine be recorded in
            // Failure.txt and end the process with code 1.
            while (true)
            {
                bool more;
                object current = null;
                try { more = routine.MoveNext(); if (more) current = routine.Current; }
                catch (Exception e)
                {
                    File.WriteAllText(Path.Combine(output, "Failure.txt"), e.ToString());
                    Debug.LogException(e);
                    Application.Quit(1);
                    yield break;
                }
                if (!more) break;
                yield return current;
            }
            // Only reached when the routine finished without throwing, so exit code 0 means it
            // passed.
            if (args.Contains("-birdReviewQuit")) Application.Quit(0);
        }

        public static IEnumerator Capture(string output, float seconds)
        {
            Directory.CreateDirectory(output);
            var birds = FindObjectsByType<BirdBehaviour>(FindObjectsSortMode.None).OrderBy(b => b.name).ToArray();
            // The check requires exactly 36 birds, sorted by name so the parallel arrays below and
            // the screenshot choice are ordered by name.
            if (birds.Length != 36) throw new InvalidOperationException("Expected all 36 installed birds");
            // Timeline and HUD behaviours are matched by type name, then have their coroutines
            // stopped and are disabled.
            foreach (var duplicate in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                var name = duplicate.GetType().Name;
                if (name == "MissionTimelineController" || name == "DradeRaplayHud")
                {
                    duplicate.StopAllCoroutines();
                    duplicate.enabled = false;
                }
            }
            Time.timeScale = 1;
            // Every canvas and existing camera is turned off so screenshots come only from the
            // review camera, without UI.
            foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None)) canvas.enabled = false;
            foreach (var camera in FindObjectsByType<Camera>(FindObjectsSortMode.None)) camera.enabled = false;
            var review = new GameObject("Bird Review Camera").AddComponent<Camera>();
            review.tag = "MainCamera";
            review.nearClipPlane = 0.02f;
            review.farClipPlane = 2000;
            review.fieldOfView = 35;
            // The day/night controller is found by type name and called through reflection; if it
            // or its SetTimeOfDay method is absent, the null-conditional calls skip the step.
            var day = FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
                .FirstOrDefault(b => b.GetType().Name == "FantasyDayNightController");
            day?.GetType().GetMethod("SetTimeOfDay")?.Invoke(day, new object[] { 10f });

            // AlwaysAnimate keeps off-screen birds animating, so their skinned bounds and poses
            // stay current even though the single review camera sees few of them.
            foreach (var bird in birds)
                foreach (var animator in bird.GetComponentsInChildren<Animator>(true))
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            // One skin probe per renderer, created on first use and reused; a bird that switches
            // VisibleSkin gets a probe for the new renderer.
            var probeCache = new Dictionary<SkinnedMeshRenderer, RabbitSkinProbe>();
            Bounds animatedBounds(BirdBehaviour bird)
            {
                var renderer = bird.VisibleSkin;
                if (!probeCache.TryGetValue(renderer, out var probe))
                {
                    probe = new RabbitSkinProbe(renderer);
                    probeCache.Add(renderer, probe);
                }
                return probe.Bounds();
            }
            // All arrays below are indexed in parallel with birds.
            var origins = birds.Select(b => b.transform.position).ToArray();
            var totalTravelled = new float[birds.Length];
            var previous = (Vector3[])origins.Clone();
            var previousState = birds.Select(b => b.CurrentActivity).ToArray();
            var previousSettledPosition = (Vector3[])origins.Clone();
            var launchDistance = new float[birds.Length];
            // Starts at perfect alignment (1) and only ever decreases to the worst dot product
            // seen.
            float worstHeading = 1f;
            string worstHeadingDetail = "";
            var observed = birds.Select(_ => new HashSet<BirdBehaviour.Activity>()).ToArray();
            var trace = new StringBuilder("seconds,name,activity,x,y,z,skinGap\n");
            var captured = new HashSet<string>();
            // If no grounded bird is ever sampled resting, the minimum gap stays infinite and its
            // pass condition holds.
            float start = Time.time, nextCapture = Time.time, minimumRestSkinGap = float.PositiveInfinity;
            float maximumWaterError = 0f, maximumWaterSettleDrift = 0f;
            int samples = 0, waterSamples = 0;
            while (Time.time - start < seconds)
            {
                // The heading check runs every frame: it only counts a bird that is in Takeoff,
                // Flight or Landing, is still in the same activity as last frame, has been in it
                // over 0.5 s, and moved more than 1 mm. Moving straight ahead gives 1 and sideways
                // motion gives 0; the pass threshold is 0.85.
                for (var i = 0; i < birds.Length; i++)
                {
                    var bird = birds[i];
                    var delta = bird.transform.position - previousSettledPosition[i];
                    var activity = bird.CurrentActivity;
                    if (activity == BirdBehaviour.Activity.Takeoff ||
                        activity == BirdBehaviour.Activity.Flight ||
                        activity == BirdBehaviour.Activity.Landing)
                    {
                        if (previousState[i] == bird.CurrentActivity && bird.ActivitySeconds > .5f && delta.magnitude > .001f)
                        {
                            var alignment = Vector3.Dot(bird.transform.forward, delta.normalized);
                            if (alignment < worstHeading)
                            {
                                worstHeading = alignment;
                                worstHeadingDetail = $"{bird.name} {bird.CurrentActivity} dt={Time.deltaTime:F4} position={bird.transform.position}";
                            }
                        }
                    }
                    // Updated every frame whatever the activity, so delta is always a single
                    // frame's movement.
                    previousSettledPosition[i] = bird.transform.position;
                    previousState[i] = bird.CurrentActivity;
                }
                // The heavier sampling runs at most every 0.25 s of game time.
                if (Time.time >= nextCapture)
                {
                    nextCapture = Time.time + .25f;
                    samples++;
                    string pending = null;
                    Bounds pendingBounds = default;
                    for (var i = 0; i < birds.Length; i++)
                    {
                        var bird = birds[i];
                        var p = bird.transform.position;
                        if (!float.IsFinite(p.sqrMagnitude))
                            throw new InvalidOperationException("Bird position not finite");
                        var delta = p - previous[i];
                        // Records the largest horizontal distance from the first resting point
                        // reached during Takeoff; pass needs more than 3.
                        if (bird.CurrentActivity == BirdBehaviour.Activity.Takeoff && bird.RestingPoints.Length > 0)
                            launchDistance[i] = Mathf.Max(launchDistance[i], Vector3.ProjectOnPlane(p - bird.RestingPoints[0], Vector3.up).magnitude);
                        totalTravelled[i] += delta.magnitude;
                        previous[i] = p;
                        observed[i].Add(bird.CurrentActivity);
                        var bounds = animatedBounds(bird);
                        // Animated bounds that are non-finite or larger than 4 units across abort
                        // the run.
                        if (!float.IsFinite(bounds.size.sqrMagnitude) || bounds.size.magnitude > 4f)
                            throw new InvalidOperationException("Invalid animated bird bounds " + bird.name);
                        // Lowest point of the animated mesh minus terrain height below the bird's
                        // origin; negative means the mesh dips into the ground.
                        var skinGap = bounds.min.y - Ground(p);
                        if (!bird.FloatingRest && bird.CurrentActivity == BirdBehaviour.Activity.Rest && bird.ActivitySeconds > .3f)
                            minimumRestSkinGap = Mathf.Min(minimumRestSkinGap, skinGap);
                        // A floating rester must stay over water with its origin near the water
                        // height minus 0.06: water at 2.00 and the bird at 1.95 gives an error of
                        // 0.01, under the 0.017 limit. Drift is horizontal distance from the first
                        // resting point, under 0.3 to pass.
                        if (bird.FloatingRest && bird.CurrentActivity == BirdBehaviour.Activity.Rest && bird.ActivitySeconds > .3f)
                        {
                        if (!DradeRa.Water.LocalWaterSurface.TryGetSurfaceAt(p, out var water)) throw new InvalidOperationException("Floating bird left local water");
                        maximumWaterError = Mathf.Max(maximumWaterError, Mathf.Abs(p.y - (water - .06f)));
                        maximumWaterSettleDrift = Mathf.Max(maximumWaterSettleDrift, Vector3.ProjectOnPlane(p - bird.RestingPoints[0], Vector3.up).magnitude);
                        waterSamples++;
                        if (!bird.VisibleSkin.name.Contains("Sitting"))
                            throw new InvalidOperationException("Ocean gull must use sitting geometry");
                    }
                        // Invariant formatting keeps '.' as the decimal separator in the CSV under
                        // any locale.
                        trace.AppendLine(FormattableString.Invariant($"{Time.time - start:F2},{bird.name},{bird.CurrentActivity},{p.x:F3},{p.y:F3},{p.z:F3},{skinGap:F4}"));
                        // At most one screenshot per sample: the first bird, in name order, that
                        // has resting points, a pose key not yet captured, and over 0.4 s in its
                        // activity. A grounded seagull resting 3.5 s gives "Seagull_Rest_Sitting".
                        if (pending == null && bird.RestingPoints.Length > 0)
                        {
                            var pose = bird.Profile.Species + (bird.FloatingRest ? "_Water" : "") + "_" + bird.CurrentActivity;
                            if (!bird.FloatingRest && bird.Profile.Species == BirdSpecies.Seagull && bird.CurrentActivity == BirdBehaviour.Activity.Rest)
                                pose += bird.ActivitySeconds > 3f ? "_Sitting" : "_Standing";
                            if (!captured.Contains(pose) && bird.ActivitySeconds > .4f) { pending = pose; pendingBounds = bounds; }
                        }
                    }
                    if (pending != null)
                    {
                        captured.Add(pending);
                        var c = pendingBounds.center;
                        // The camera sits at a fixed offset from the mesh centre and looks at it,
                        // so every pose is framed the same way.
                        review.transform.position = c + new Vector3(1.9f, 1f, 2.5f);
                        review.transform.LookAt(c);
                        ScreenCapture.CaptureScreenshot(Path.Combine(output, pending + ".png"));
                    }
                    // Overwritten on every sample so it always holds the latest counts.
                    File.WriteAllText(Path.Combine(output, "Progress.txt"), $"seconds={Time.time - start:F1} samples={samples} captures={captured.Count}");
                }
                yield return null;
            }
            // Birds without resting points are exempt from the flight, landing and launch-distance
            // conditions. Every bird must travel over 5 units in total, and there must be more
            // than 100 floating-rest samples across all birds.
            var pass = waterSamples > 100 && maximumWaterError < .017f && maximumWaterSettleDrift < .3f && totalTravelled.All(d => d > 5f) && minimumRestSkinGap > -.05f
                && worstHeading > .85f && birds.Select((b, i) => (b, i)).Where(x => x.b.RestingPoints.Length > 0).All(x => observed[x.i].Contains(BirdBehaviour.Activity.Flight) && observed[x.i].Contains(BirdBehaviour.Activity.Landing) && launchDistance[x.i] > 3f);
            var result = $"BIRD_WORLD pass={pass} birds={birds.Length} species=3 seconds={seconds} samples={samples} minRestGap={minimumRestSkinGap:F4} minForwardAlignment={worstHeading:F4} captures={captured.Count} waterSamples={waterSamples} maxWaterError={maximumWaterError:F4} maxWaterDrift={maximumWaterSettleDrift:F4} worstHeading={worstHeadingDetail}\n" + string.Join("\n", birds.Select((b, i) => $"{b.name} travel={totalTravelled[i]:F2} states={string.Join(",", observed[i])}"));
            File.WriteAllText(Path.Combine(output, "Trace.csv"), trace.ToString());
            File.WriteAllText(Path.Combine(output, "Result.txt"), result);
            Debug.Log(result);
            // Result.txt is written first, so a failing run still leaves its full report next to
            // Failure.txt.
            if (!pass) throw new InvalidOperationException(result);
        }

        /// <summary>
        /// Watches the first floating bird by name (First throws if there is none) for 12 s of game
        /// time, requiring that it stays at rest on water. Readiness waits up to 20 s of real time.
        /// Screenshots fall at 3, 6 and 9 s, since the loop ends before 12.
        /// </summary>
        static IEnumerator CaptureWaterPose(string output)
        {
            Directory.CreateDirectory(output);
            foreach (var duplicate in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                var name = duplicate.GetType().Name;
                if (name == "MissionTimelineController" || name == "DradeRaplayHud") { duplicate.StopAllCoroutines(); duplicate.enabled = false; }
            }
            foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None)) canvas.enabled = false;
            foreach (var camera in FindObjectsByType<Camera>(FindObjectsSortMode.None)) camera.enabled = false;
            Time.timeScale = 1;
            var bird = FindObjectsByType<BirdBehaviour>(FindObjectsSortMode.None).Where(b => b.FloatingRest).OrderBy(b => b.name).First();
            var review = new GameObject("Settled Water Bird Camera").AddComponent<Camera>();
            review.tag = "MainCamera"; review.nearClipPlane = .1f; review.farClipPlane = 2000; review.fieldOfView = 35;
            var day = FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).FirstOrDefault(b => b.GetType().Name == "FantasyDayNightController");
            day?.GetType().GetMethod("SetTimeOfDay")?.Invoke(day, new object[] { 10f });
            var deadline = Time.realtimeSinceStartup + 20;
            while (!DradeRa.Water.LocalWaterSurface.TryGetSurfaceAt(bird.transform.position, out _))
            {
                if (Time.realtimeSinceStartup > deadline) throw new InvalidOperationException("Additive ocean did not become ready for settled pose");
                yield return null;
            }
            // One more frame after the water appears, before the camera is aimed from the skin
            // bounds, which are measured only once.
            yield return null;
            var probe = new DradeRa.Creatures.Rabbits.RabbitSkinProbe(bird.VisibleSkin);
            var c = probe.Bounds().center;
            review.transform.position = c + new Vector3(1.9f, 1, 2.5f); review.transform.LookAt(c);
            var start = Time.time; var next = 3f; var maxError = 0f; var captures = 0;
            while (Time.time - start < 12)
            {
                if (bird.CurrentActivity != BirdBehaviour.Activity.Rest) throw new InvalidOperationException("Settled water pose left rest");
                if (!DradeRa.Water.LocalWaterSurface.TryGetSurfaceAt(bird.transform.position, out var water)) throw new InvalidOperationException("Missing water during settled pose");
                maxError = Mathf.Max(maxError, Mathf.Abs(bird.transform.position.y - (water - .06f)));
                if (Time.time - start >= next)
                {
                    ScreenCapture.CaptureScreenshot(Path.Combine(output, "WaterPose" + (++captures) + ".png")); next += 3;
                }
                yield return null;
            }
            // Uses the same water-height rule and 0.017 limit as the floating-rest check in
            // Capture.
            if (maxError > .017f) throw new InvalidOperationException("Settled water draft error " + maxError.ToString());
            File.WriteAllText(Path.Combine(output, "WaterPoseResult.txt"), $"BIRD_WATER_POSE pass=True seconds=12 captures={captures} maxWaterError={maxError:F4} camera={review.transform.position}");
        }

        /// <summary>
        /// Uses the first active terrain whose horizontal footprint contains the point;
        /// SampleHeight is relative to the terrain, so its y position is added. Points outside
        /// every terrain get a fixed height of 10.25.
        /// </summary>
        static float Ground(Vector3 p)
        {
            foreach (var terrain in Terrain.activeTerrains)
            {
                var local = p - terrain.transform.position; var size = terrain.terrainData.size;
                if (local.x >= 0 && local.z >= 0 && local.x <= size.x && local.z <= size.z)
                    return terrain.SampleHeight(p) + terrain.transform.position.y;
            }
            return 10.25f;
        }
    }
}
