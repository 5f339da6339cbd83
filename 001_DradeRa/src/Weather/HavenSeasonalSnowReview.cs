/*
 * Runs an automated in-game check of winter snow when the game is launched with the review flag.
 * Before the shipping scene starts, Install searches for a seed whose heavy snow events fall at
 * set day and night hours, saves a world clock just before the day event, and adds this component
 * on a persistent object. Start then drives Run, which loads the scene, freezes gameplay scripts,
 * and moves the clock and camera through clear, flurry, roof, pavilion, cave, pause, melt and
 * night stages. Along the way it records pass lines, screenshots and frame timings. Each check
 * throws on failure, which Start catches to write Failure.txt and quit with exit code 1; otherwise
 * the evidence goes to Result.txt and the exit code is 0.
 */
using DradeRa.Atmosphere;
using DradeRa.Calendar;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace DradeRa.Weather
{
    /// <summary>Native shipping-scene review for event-only seasonal snow.</summary>
    public sealed class HavenSeasonalSnowReview : MonoBehaviour
    {
        /// <summary>
        /// Command-line switch that turns the review on; the argument right after it must be the
        /// output directory for screenshots and result files.
        /// </summary>
        public const string Flag = "-havenSeasonalSnowReview";
        /// <summary>
        /// Pass, capture and measurement lines gathered in order and written to Result.txt only
        /// when every stage succeeds.
        /// </summary>
        private readonly List<string> evidence = new List<string>();
        /// <summary>
        /// Full output path, set by Install before Start first runs, since Unity calls Start on a
        /// later frame than AddComponent.
        /// </summary>
        private string directory;
        /// <summary>
        /// Absolute day indices of the chosen day and night heavy events, copied from Install's
        /// seed search; Run recomputes their hours from them.
        /// </summary>
        private int dayEvent;
        private int nightEvent;
        /// <summary>
        /// Event start and end as hours within their own day, e.g. a start of 40.35 on day 40 gives
        /// 0.35 × 24 = 8.4.
        /// </summary>
        private float dayStartHour;
        private float dayEndHour;
        private float nightStartHour;
        private float nightEndHour;
        /// <summary>
        /// Checks that the rebaked ground snow map leaves the pavilion floor bare while the field
        /// beside it stays dusted, then that live flakes never fall below the pavilion roof, and
        /// takes inside and outside screenshots; the camera pose is restored at the end.
        /// </summary>
        private IEnumerator VerifyPavilionSnow(Camera camera,
            FantasyDayNightController clock, HavenLocalSnow flakes,
            HavenLocalRain probe, ParticleSystem system, GameObject ground)
        {
            Transform pavilion = GameObject.Find("Haven Rain Pavilion")
                .transform;
            Material surface =
                ground.GetComponent<MeshRenderer>().sharedMaterial;
            // The dusting map is sampled in world XZ as UV = (world − origin) / size, with the
            // origin in the vector's x and y and one square size in z.
            Texture2D baked = (Texture2D)surface.GetTexture("_GroundMap");
            Vector4 bounds =
                surface.GetVector("_GroundMapOriginSize");
            int excluded = 0;
            // A 15 × 13 grid spans the floor's local ±6.8 by ±5.8 extent with both edges included
            // (x / 14 and z / 12 run from 0 to 1), giving 195 samples.
            for (int x = 0; x < 15; x++)
                for (int z = 0; z < 13; z++)
                {
                    Vector3 point = pavilion.TransformPoint(new Vector3(
                        Mathf.Lerp(-6.8f, 6.8f, x / 14f), 0f,
                        Mathf.Lerp(-5.8f, 5.8f, z / 12f)));
                    // A green channel below 0.1 counts as no snow; any dusted sample throws at
                    // once and names its grid cell.
                    Check(baked.GetPixelBilinear((point.x - bounds.x) /
                        bounds.z, (point.z - bounds.y) / bounds.z).g <
                        0.1f, "rebaked pavilion floor excludes ground " +
                        "snow " + x + "," + z);
                    excluded++;
                }
            // A point 12 units out along the pavilion's local z must still read above 0.9, so the
            // mask removes the pavilion without blanking the whole map.
            Vector3 ordinary =
                pavilion.TransformPoint(new Vector3(0f, 0f, 12f));
            Check(baked.GetPixelBilinear((ordinary.x - bounds.x) /
                bounds.z, (ordinary.z - bounds.y) / bounds.z).g > 0.9f,
                "rebaked map retains open-field dusting beside pavilion");
            // Saved so the camera can be put back before Run continues from its open-field
            // position.
            Vector3 previousPosition = camera.transform.position;
            Quaternion previousRotation = camera.transform.rotation;
            // Eye height inside the pavilion, looking out through its local +z side toward the
            // open field.
            camera.transform.position =
                pavilion.position + Vector3.up * 1.6f;
            camera.transform.LookAt(pavilion.TransformPoint(
                new Vector3(0f, 1.6f, 14f)));
            // 9.48 h lies inside the day event, because Install kept only seeds whose flurry
            // strength exceeds 0.99 at that hour.
            clock.SetTimeOfDay(9.48f);
            yield return new WaitForSecondsRealtime(10.5f);
            // Buffer sized to the flurry's particle limit so GetParticles can return every live
            // flake.
            ParticleSystem.Particle[] particles =
                new ParticleSystem.Particle[flakes.ParticleLimit];
            int count = system.GetParticles(particles);
            bool insidePavilion = false;
            for (int index = 0; index < count; index++)
            {
                Vector3 position = particles[index].position;
                Vector3 local = pavilion.InverseTransformPoint(position);
                // A flake counts as inside when it lies within the floor footprint and more than
                // 0.1 below the roof height the shared probe reports at its position; flakes where
                // the probe finds no surface are ignored.
                if (Mathf.Abs(local.x) < 6.8f &&
                    Mathf.Abs(local.z) < 5.8f &&
                    probe.TryGetSurfaceHeight(position, out float roof) &&
                    position.y < roof - 0.1f) insidePavilion = true;
            }
            // Requires at least one flake, so an empty particle system cannot pass the roof test.
            Check(count > 0 && !insidePavilion,
                "actual pavilion roof stops falling flakes above the " +
                "gathering floor");
            yield return Capture(camera, "Pavilion-Inside-Flurry");
            camera.transform.position =
                pavilion.TransformPoint(new Vector3(0f, 2.5f, 22f));
            camera.transform.LookAt(pavilion.position + Vector3.up * 2f);
            yield return new WaitForSecondsRealtime(2f);
            yield return Capture(camera, "Pavilion-Day-Flurry");
            Check(excluded == 195, "pavilion snow-mask coverage samples=" +
                excluded);
            camera.transform.SetPositionAndRotation(previousPosition,
                previousRotation);
        }

        /// <summary>
        /// Runs after the first scene loads. Without the flag it does nothing; with the flag but no
        /// following argument it throws.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.
            AfterSceneLoad)]
        private static void Install()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, Flag);
            if (index < 0) return;
            if (index + 1 >= args.Length)
                throw new ArgumentException("Snow review output required.");
            // Starts an isolated save context and clears known progress, so earlier play does not
            // carry into the review.
            DradeRaSave.BeginIsolatedContractTest(
                "HavenSeasonalSnowReview");
            DradeRaSave.ClearKnownProgress();
            // Seeds are tried from 1 upward until one has both a qualifying day event and a
            // qualifying night event; seed stays 0 while none is found, which also keeps the outer
            // loop going.
            int seed = 0, day = 0, night = 0;
            for (int candidateSeed = 1;
                candidateSeed < 1000000 && seed == 0; candidateSeed++)
            {
                int bestDay = -1;
                int bestNight = -1;
                // Only days 36 to 95 are scanned, with 12 days per season; a later qualifying day
                // overwrites an earlier one, so the latest is kept.
                for (int candidateDay = 36;
                    candidateDay < 96; candidateDay++)
                {
                    if (HavenSeasonalSnowSchedule.TryEvent(candidateSeed,
                        candidateDay, 12, out double candidateStart,
                        out double candidateEnd,
                        out HavenSnowKind kind) &&
                        kind == HavenSnowKind.Heavy)
                    {
                        // Start hour within the event's own day, e.g. a start of 40.35 on day 40
                        // gives 8.4.
                        double candidateHour =
                            (candidateStart - candidateDay) * 24d;
                        // Day case: a heavy event before day 48 that starts between 08:00 and
                        // 09:00. Night case: one on day 84 or later that starts between 18:00 and
                        // 20:00 and ends before 23:00 the same day.
                        bool daytime = candidateDay < 48 && candidateHour >=
                            8d && candidateHour <= 9d;
                        bool nighttime = candidateDay >= 84 &&
                            candidateHour >= 18d && candidateHour <= 20d &&
                            (candidateEnd - candidateDay) * 24d < 23d;
                        if (daytime || nighttime)
                        {
                            // A candidate is kept only if the full schedule gives flurry above
                            // 0.99 at the hours Run later sets: 0.39499998 × 24 ≈ 9.48 and 0.895 ×
                            // 24 = 21.48.
                            HavenSeasonalSnowState stable =
                                HavenSeasonalSnowSchedule.Evaluate(
                                candidateSeed, candidateDay, daytime ?
                                    0.39499998f : 0.895f, 12);
                            if (stable.FlurryStrength > 0.99f)
                            {
                                if (daytime) bestDay = candidateDay;
                                if (nighttime) bestNight = candidateDay;
                            }
                        }
                    }
                }
                if (bestDay >= 0 && bestNight >= 0)
                {
                    seed = candidateSeed;
                    day = bestDay;
                    night = bestNight;
                }
            }
            if (seed == 0)
                throw new InvalidOperationException(
                    "No stable review seed found.");
            // Recomputes the chosen day event's start; the returned flag is not needed because the
            // search already found this event.
            HavenSeasonalSnowSchedule.TryEvent(seed, day, 12, out double start,
                out double end, out _);
            // The clock starts 0.25 h (15 minutes) before the day event, e.g. an 8.4 h start saves
            // 8.15 h, so Run first sees clear weather.
            float time = (float)((start - day) * 24d - 0.25d);
            DradeRaSave.SaveWorldClock(time / 24f, day, false);
            // Weather state for the same seed, day and time is saved as JSON so the loaded scene
            // starts from it.
            DradeRaSave.SaveHavenWeatherState(JsonUtility.ToJson(
                HavenWeatherSchedule.Evaluate(seed, day, time / 24f, 12)));
            GameObject host =
                new GameObject("Haven Seasonal Snow Review");
            // Kept across scene loads because Run loads the shipping scene twice.
            DontDestroyOnLoad(host);
            HavenSeasonalSnowReview review =
                host.AddComponent<HavenSeasonalSnowReview>();
            review.directory = Path.GetFullPath(args[index + 1]);
            review.dayEvent = day;
            review.nightEvent = night;
        }

        /// <summary>
        /// Drives Run as a trampoline. Nested IEnumerators yielded by any stage are pushed and
        /// stepped here, and other yields (waits, scene loads, null) are handed to Unity. This way
        /// an exception thrown at any depth reaches this single catch.
        /// </summary>
        private IEnumerator Start()
        {
            // Keeps frames and real-time waits advancing when the window loses focus.
            Application.runInBackground = true;
            Directory.CreateDirectory(directory);
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(Run());
            bool failed = false;
            while (stack.Count > 0)
            {
                object current;
                bool moved;
                try
                {
                    // Current is read only after a successful MoveNext; a finished enumerator is
                    // popped, and its parent resumes on the next pass.
                    moved = stack.Peek().MoveNext();
                    current = moved ? stack.Peek().Current : null;
                }
                catch (Exception error)
                {
                    // The first failure ends the run: the exception text goes to Failure.txt, and
                    // Result.txt is not written.
                    File.WriteAllText(Path.Combine(directory, "Failure.txt"),
                        error.ToString());
                    Debug.LogException(error);
                    failed = true;
                    break;
                }
                if (!moved) stack.Pop();
                else if (current is IEnumerator nested) stack.Push(nested);
                else yield return current;
            }
            // Restored because a failure during the pause stage can leave the time scale at 0.
            Time.timeScale = 1f;
            if (!failed)
                File.WriteAllText(Path.Combine(directory, "Result.txt"),
                    string.Join("\n", evidence.ToArray()));
            // Exit code 1 on failure and 0 on success, for whatever launched the build.
            Application.Quit(failed ? 1 : 0);
        }

        /// <summary>
        /// Records a pass line and logs it with a fixed prefix; a false value throws with the
        /// message instead, which Start turns into Failure.txt.
        /// </summary>
        private void Check(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
            evidence.Add("PASS " + message);
            Debug.Log("HAVEN_SEASONAL_SNOW_REVIEW PASS " + message);
        }

        /// <summary>
        /// Stages share one open-field camera spot at (-400, 14, -103) facing (-382, 16, -75); each
        /// stage sets the clock, waits in real time, then checks and captures.
        /// </summary>
        private IEnumerator Run()
        {
            // Loads the shipping scene after Install has already saved the clock and weather it
            // should start from.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(5f);
            FantasyDayNightController clock =
                FantasyDayNightController.Active;
            HavenWeatherController weather = clock.GetComponent<HavenWeatherController>();
            HavenLocalSnow flakes = clock.GetComponent<HavenLocalSnow>();
            HavenLocalRain probe = clock.GetComponent<HavenLocalRain>();
            GameObject ground = GameObject.Find("Haven Seasonal Dusting");
            Check(weather && flakes && probe && ground,
                "shipping seasonal components and ground installed");
            // Event hours are recomputed with the seed the loaded weather reports, not with a
            // value passed from Install.
            int seed = weather.State.seed;
            HavenSeasonalSnowSchedule.TryEvent(seed, dayEvent, 12, out double c,
                out double d, out _);
            HavenSeasonalSnowSchedule.TryEvent(seed, nightEvent, 12,
                out double e, out double f, out _);
            dayStartHour = (float)((c - dayEvent) * 24d);
            dayEndHour = (float)((d - dayEvent) * 24d);
            nightStartHour = (float)((e - nightEvent) * 24d);
            nightEndHour = (float)((f - nightEvent) * 24d);
            // Mission timeline scripts are matched by type name, then both stopped and disabled,
            // so neither their running coroutines nor their Update keep working.
            foreach (MonoBehaviour candidate in
                FindObjectsByType<MonoBehaviour>())
                if (candidate.GetType().Name ==
                    "MissionTimelineController")
                {
                    candidate.StopAllCoroutines();
                    candidate.enabled = false;
                }
            // If a tagged player exists, it is frozen: controller coroutines are stopped,
            // controllers disabled, and the rigidbody made kinematic so physics leaves it in
            // place.
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            if (player)
            {
                foreach (WowDragonController controller in
                    player.GetComponents<WowDragonController>())
                {
                    controller.StopAllCoroutines();
                    controller.enabled = false;
                }
                Rigidbody body = player.GetComponent<Rigidbody>();
                if (body) body.isKinematic = true;
            }
            Camera camera = Camera.main;
            Check(camera, "gameplay camera exists");
            // Every camera script except URP's per-camera data is stopped and disabled; that
            // component stays because it holds the camera's URP rendering settings.
            foreach (MonoBehaviour component in
                camera.GetComponents<MonoBehaviour>())
            {
                if (component is UniversalAdditionalCameraData) continue;
                component.StopAllCoroutines();
                component.enabled = false;
            }
            // Detached while keeping its world pose, so later positions are plain world
            // coordinates.
            camera.transform.SetParent(null, true);
            Vector3 open = new Vector3(-400f, 14f, -103f);
            camera.transform.position = open;
            camera.transform.LookAt(new Vector3(-382f, 16f, -75f));
            MeshRenderer[] surfaces =
                ground.GetComponentsInChildren<MeshRenderer>(true);
            // 15 minutes before the day event, when every dusting renderer is expected to be off.
            clock.SetTimeOfDay(dayStartHour - 0.25f);
            yield return new WaitForSecondsRealtime(2f);
            // Covers all renderers under the dusting object, inactive ones included.
            Check(System.Linq.Enumerable.All(surfaces,
                r => !r.enabled),
                "dusting renderers disabled before flurry");
            yield return Capture(camera, "Day-Clear");
            yield return MeasureFrames("Clear");
            clock.SetTimeOfDay(9.48f);
            yield return new WaitForSecondsRealtime(5f);
            Check(flakes.LiveParticles > 0 &&
                flakes.LiveParticles <= flakes.ParticleLimit,
                "bounded visible flurry particles=" +
                flakes.LiveParticles);
            Check(weather.RainAmount < 0.001f,
                "full flurry replaces rain emission");
            // At least one dusting renderer switched on and a positive global snow amount show
            // that coverage reaches the surfaces.
            Check(System.Linq.Enumerable.Any(surfaces,
                r => r.enabled) &&
                Shader.GetGlobalFloat("_HavenSeasonalSnowAmount") >
                0f, "snow coverage drives owned surfaces");
            yield return Capture(camera, "Day-Flurry");
            yield return MeasureFrames("Flurry");
            // A temporary 9 × 0.2 × 9 cube centred 3 above the camera spot: its edges sit 4.5 out,
            // and its underside is at 14 + 3 − 0.1 = 16.9.
            GameObject roof = GameObject.CreatePrimitive(
                PrimitiveType.Cube);
            roof.name = "Snow Review Temporary Roof";
            roof.transform.position = open + Vector3.up * 3f;
            roof.transform.localScale = new Vector3(9f, .2f, 9f);
            // Pushes the new transform to physics at once so the probe's query sees the cube this
            // frame.
            Physics.SyncTransforms();
            // The probe must report a surface more than 2 above the camera spot, i.e. above 16,
            // which is the cube rather than the ground.
            Check(probe.TryGetSurfaceHeight(open, out float groundHeight) &&
                groundHeight > open.y + 2f, "shared snow probe detects roof");
            yield return new WaitForSecondsRealtime(10.5f);
            ParticleSystem snowSystem = clock.transform.Find(
                "Bounded Haven Flurries")
                .GetComponent<ParticleSystem>();
            ParticleSystem.Particle[] particles =
                new ParticleSystem.Particle[flakes.ParticleLimit];
            int count = snowSystem.GetParticles(particles);
            // A flake within 4.4 of the centre on x and z (inside the 4.5 half-width) and below
            // 16.85 (just under the 16.9 underside) would have passed through the roof.
            bool insideRoofMargin = false;
            for (int index = 0; index < count; index++)
            {
                Vector3 position = particles[index].position;
                if (Mathf.Abs(position.x - open.x) < 4.4f &&
                    Mathf.Abs(position.z - open.z) < 4.4f &&
                    position.y < open.y + 2.85f) insideRoofMargin = true;
            }
            Check(count > 0 && !insideRoofMargin,
                "actual falling flakes stop above covered space");
            // Destroy takes effect at the end of the frame, so one frame is yielded before the
            // next stage.
            Destroy(roof);
            yield return null;
            // The pavilion stage runs only when the scene contains that object; its IEnumerator is
            // stepped by Start's stack.
            if (GameObject.Find("Haven Rain Pavilion"))
                yield return VerifyPavilionSnow(camera, clock, flakes,
                    probe, snowSystem, ground);
            // With the cave override on, both the falling flakes and the dusting renderers must be
            // gone.
            clock.SetCaveOverride(true);
            yield return new WaitForSecondsRealtime(2f);
            Check(flakes.LiveParticles == 0 &&
                System.Linq.Enumerable.All(surfaces,
                r => !r.enabled),
                "cave excludes flakes and Haven dusting");
            clock.SetCaveOverride(false);
            clock.SetTimeOfDay(9.48f);
            yield return new WaitForSecondsRealtime(2f);
            // A time scale of 0 pauses scaled time. A frame is yielded before coverage is read so
            // the pause is in effect, and the 2 s real-time wait still elapses.
            Time.timeScale = 0f;
            yield return null;
            float pausedCover = weather.SnowState.Coverage;
            yield return new WaitForSecondsRealtime(2f);
            // While paused, flakes must be cleared and coverage must match the reading taken one
            // frame into the pause.
            Check(flakes.LiveParticles == 0 &&
                Mathf.Approximately(weather.SnowState.Coverage, pausedCover),
                "pause clears flakes and freezes dusting particles=" +
                flakes.LiveParticles + " before=" + pausedCover +
                " after=" + weather.SnowState.Coverage);
            Time.timeScale = 1f;
            // 0.3 h (18 minutes) after the event ends falls inside the 60-minute hold, so coverage
            // should still be full while flurry is 0.
            clock.SetTimeOfDay(dayEndHour + .3f);
            yield return new WaitForSecondsRealtime(3f);
            Check(weather.SnowState.Coverage > .99f &&
                weather.SnowState.FlurryStrength == 0f,
                "brief flurry leaves light temporary dusting");
            // The same camera pose is captured with the dusting object hidden and then shown,
            // giving a matched pair of screenshots.
            ground.SetActive(false);
            yield return Capture(camera, "Day-Matching-Clear");
            ground.SetActive(true);
            yield return Capture(camera, "Day-Dusting");
            camera.transform.position = new Vector3(-381f, 200f, -75f);
            camera.transform.LookAt(new Vector3(-381f, 11f, -75f));
            yield return Capture(camera, "Aerial-Dusting");
            camera.transform.position = open;
            camera.transform.LookAt(new Vector3(-382f, 16f, -75f));
            // Advances by the difference to the night event's day, so the calendar lands exactly
            // on nightEvent.
            clock.AdvanceCalendarDays(nightEvent - clock.ElapsedGameDays);
            // The night run is repeated at lunar days 0 and 14, each with clear, flurry, optional
            // pavilion, and melt captures.
            foreach (int lunar in new[] { 0, 14 })
            {
                clock.SetLunarDay(lunar);
                clock.SetTimeOfDay(nightStartHour - 0.25f);
                yield return new WaitForSecondsRealtime(2f);
                yield return Capture(camera, "Night-Clear-" + lunar);
                // 21.48 h lies inside the night flurry that Install selected.
                clock.SetTimeOfDay(21.48f);
                yield return new WaitForSecondsRealtime(3f);
                Check(flakes.LiveParticles > 0,
                    "night flurry at lunar day " + lunar);
                yield return Capture(camera, "Night-Flurry-" + lunar);
                if (GameObject.Find("Haven Rain Pavilion"))
                {
                    Transform pavilion = GameObject
                        .Find("Haven Rain Pavilion").transform;
                    camera.transform.position = pavilion.position +
                        new Vector3(0f, 2.5f, 22f);
                    camera.transform.LookAt(pavilion.position +
                        Vector3.up * 2f);
                    yield return new WaitForSecondsRealtime(2f);
                    yield return Capture(camera,
                        "Pavilion-Night-Flurry-" + lunar);
                    camera.transform.position = open;
                    camera.transform.LookAt(new Vector3(-382f, 16f, -75f));
                }
                // 18 minutes after the night event ends, inside the hold, before the matched clear
                // and dusting pair.
                clock.SetTimeOfDay(nightEndHour + .3f);
                yield return new WaitForSecondsRealtime(3f);
                ground.SetActive(false);
                yield return Capture(camera, "Night-Matching-Clear-" +
                    lunar);
                ground.SetActive(true);
                yield return Capture(camera, "Night-Dusting-" + lunar);
            }
            // The lunar override is removed and the clock saved after the night event, with the
            // final flag set to true, before the scene is reloaded.
            clock.ClearLunarDayOverride();
            clock.SetTimeOfDay(nightEndHour + .3f);
            DradeRaSave.SaveWorldClock(clock.NormalizedTime,
                clock.ElapsedGameDays, true);
            yield return SceneManager.LoadSceneAsync(
                "CartoonDargonVerySmall");
            yield return null;
            // References are fetched again because the reload replaced the earlier scene objects.
            clock = FantasyDayNightController.Active;
            weather = clock.GetComponent<HavenWeatherController>();
            // The reloaded scene must report the same seed and full dusting, taken from the saved
            // clock and weather.
            Check(weather.State.seed == seed &&
                weather.SnowState.Coverage > .99f,
                "saved seed and clock restore dusting after scene reload");
        }

        /// <summary>
        /// Waits for the end of the frame so the screenshot holds the fully rendered frame, writes
        /// it as a PNG named after the stage, and logs its size; an empty texture throws.
        /// </summary>
        private IEnumerator Capture(Camera camera, string name)
        {
            yield return new WaitForEndOfFrame();
            Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
            if (!shot || shot.width < 1 || shot.height < 1)
                throw new InvalidOperationException(
                    "Native snow review produced no rendered game frame.");
            // The texture is destroyed even if encoding or writing throws.
            try
            {
                File.WriteAllBytes(Path.Combine(directory, name + ".png"),
                    shot.EncodeToPNG());
                evidence.Add(string.Format(
                    "CAPTURE {0} gameBackbuffer=True size={1}x{2}",
                    name, shot.width, shot.height));
            }
            finally { Destroy(shot); }
        }

        /// <summary>
        /// Records 120 unscaled frame times in milliseconds, sorts them, and reports index 60 as
        /// the median and index 114 as the 95th percentile (114 / 120 = 0.95), tagged with the
        /// platform.
        /// </summary>
        private IEnumerator MeasureFrames(string condition)
        {
            List<float> frames = new List<float>();
            for (int index = 0; index < 120; index++)
            {
                yield return null;
                frames.Add(Time.unscaledDeltaTime * 1000f);
            }
            frames.Sort();
            evidence.Add(string.Format(
                "MEASURE {0} frameMs median={1:F2} p95={2:F2} platform={3}",
                condition, frames[60], frames[114],
                Application.platform));
        }
    }
}
