/*
 * Runs only when the audit switch is on the command line. An after-scene-load hook isolates save
 * progress and creates a persistent runner. Its Start coroutine makes sure the gameplay scene, the
 * additive ocean scene, the day/night controller and the main camera exist, then hides UI and
 * disables camera scripts and dragon controllers. It then moves the camera through a fixed
 * sequence of viewpoints (Haven roost, open shoreline, three rivers, underwater, highest terrain
 * point), changing lunar day and time of day between them. Each viewpoint is rendered off-screen,
 * saved as a PNG and reduced to FrameMetrics, which must meet numeric thresholds. Any exception
 * goes to Fail, which quits with code 23; full success logs one summary line and quits with 0.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using AbstractOcclusion.WebGpuWater;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace DradeRa.Atmosphere
{
    /// <summary>
    /// Attached only when the standalone player receives an explicit visual-audit argument. It records
    /// actual rendered night and daylight frames from both shipping scenes; ordinary launches do nothing.
    /// </summary>
    public sealed class ShippingNightVisualAudit : MonoBehaviour
    {
        /// <summary>
        /// Matched against each whole command-line argument, ignoring case, by IsRequested.
        /// </summary>
        private const string Argument = "-shippingNightVisualAudit";
        /// <summary>
        /// Width and Height fix the capture size and are also the row stride used to index the
        /// pixel arrays in Measure and the motion functions.
        /// </summary>
        private const int Width = 1920;
        private const int Height = 1080;
        /// <summary>
        /// A local-space point; OceanSurveyOrigin transforms it through the "Haven Exact Layout"
        /// transform, so the shoreline and underwater views follow that layout's position, rotation
        /// and scale.
        /// </summary>
        private static readonly Vector3 OceanSurveyHavenPoint = new Vector3(17.7874f, -4.2728f, 1.1316f);

        /// <summary>
        /// Summary of one captured band, as produced by Measure. Colour values are normalised to
        /// 0..1, and ToString supplies the text used in both failure messages and the pass log.
        /// </summary>
        private readonly struct FrameMetrics
        {
            public readonly float Mean;
            /// <summary>
            /// Luminance at the 95th percentile of the band's sorted luminance values.
            /// </summary>
            public readonly float P95;
            public readonly float Red;
            public readonly float Green;
            public readonly float Blue;
            /// <summary>
            /// Mean of max channel minus min channel per pixel, not an HSV saturation.
            /// </summary>
            public readonly float Saturation;
            /// <summary>
            /// Largest absolute difference between the mean luminance of two neighbouring pixel
            /// columns; a sharp vertical seam raises it.
            /// </summary>
            public readonly float MaxColumnJump;
            /// <summary>
            /// Fraction of band pixels passing either of the two snow tests in Measure.
            /// </summary>
            public readonly float SnowLikeFraction;
            /// <summary>
            /// Fraction of band pixels that are clearly blue-green and colourful, per the water
            /// test in Measure.
            /// </summary>
            public readonly float WaterLikeFraction;

            public FrameMetrics(float mean, float p95, float red, float green, float blue, float saturation,
                float maxColumnJump, float snowLikeFraction, float waterLikeFraction)
            {
                Mean = mean;
                P95 = p95;
                Red = red;
                Green = green;
                Blue = blue;
                Saturation = saturation;
                MaxColumnJump = maxColumnJump;
                SnowLikeFraction = snowLikeFraction;
                WaterLikeFraction = waterLikeFraction;
            }

            public override string ToString()
            {
                return $"mean={Mean:0.000},p95={P95:0.000},rgb=({Red:0.000},{Green:0.000},{Blue:0.000}),"
                    + $"sat={Saturation:0.000},columnJump={MaxColumnJump:0.000},snow={SnowLikeFraction:0.000},"
                    + $"water={WaterLikeFraction:0.000}";
            }
        }

        /// <summary>
        /// Re-reads the command line on every access.
        /// </summary>
        public static bool IsRequested => System.Environment.GetCommandLineArgs()
            .Any(value => string.Equals(value, Argument, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Unity calls this once, after the first scene has loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (!IsRequested) return;

            // Progress is isolated and cleared before any scene work, so the audit starts empty.
            // Both Fail and the success path clear it again and end the isolated test.
            DradeRaSave.BeginIsolatedContractTest("NightVisual");
            DradeRaSave.ClearKnownProgress();

            var runner = new GameObject("ShippingNightVisualAudit");
            // The runner must survive the Single-mode load in Start, otherwise the coroutine would
            // be destroyed with the first scene.
            DontDestroyOnLoad(runner);
            runner.AddComponent<ShippingNightVisualAudit>();
        }

        private IEnumerator Start()
        {
            var active = SceneManager.GetActiveScene();
            // A Single-mode load replaces every loaded scene, keeping only DontDestroyOnLoad
            // objects such as this runner.
            if (active.name != "CartoonDargonVerySmall")
            {
                var load = SceneManager.LoadSceneAsync("CartoonDargonVerySmall", LoadSceneMode.Single);
                // A null operation means the load could not even start, so waiting on it is
                // pointless.
                if (load == null)
                {
                    Fail(new InvalidOperationException("Could not begin loading the shipping gameplay scene."));
                    yield break;
                }
                while (!load.isDone) yield return null;
            }

            // Waits up to 45 real-time seconds, unaffected by Time.timeScale. The loop exits on
            // readiness or timeout without failing itself; the try block below rechecks each
            // condition so a timeout reports which part was missing.
            float waitDeadline = Time.realtimeSinceStartup + 45f;
            while (true)
            {
                active = SceneManager.GetActiveScene();
                if (active.name == "CartoonDargonVerySmall")
                {
                    var other = SceneManager.GetSceneByName("ShippingOcean");
                    if (other.isLoaded && FantasyDayNightController.Active != null && Camera.main != null) break;
                }
                if (Time.realtimeSinceStartup >= waitDeadline) break;
                yield return null;
            }

            // yield return is not allowed inside a try that has a catch, so each stage records its
            // exception here and handles it after the block.
            Exception failure = null;
            FantasyDayNightController controller = null;
            Camera camera = null;
            Terrain[] terrains = null;
            WaterVolume[] waterBodies = null;
            try
            {
                active = SceneManager.GetActiveScene();
                if (active.name != "CartoonDargonVerySmall")
                    throw new InvalidOperationException("Shipping gameplay scene did not load before the visual-audit timeout.");
                var shippingOcean = SceneManager.GetSceneByName("ShippingOcean");
                if (!shippingOcean.isLoaded)
                    throw new InvalidOperationException("Additive ShippingOcean did not load before the visual-audit timeout.");

                controller = FantasyDayNightController.Active
                    ?? throw new InvalidOperationException("No active FantasyDayNightController in the standalone player.");
                camera = Camera.main ?? throw new InvalidOperationException("No Main Camera in the standalone player.");
                // Lunar day 0 at time 0 is the state the following checks and captures label as
                // new moon.
                controller.SetLunarDay(0);
                controller.SetTimeOfDay(0f);

                // Inactive canvases are included, so UI that activates later stays hidden as well.
                foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    canvas.gameObject.SetActive(false);
                // Stops camera scripts from moving or altering the camera.
                // UniversalAdditionalCameraData is kept because SetPerspective turns
                // post-processing on through it.
                foreach (var behaviour in camera.GetComponents<MonoBehaviour>())
                {
                    if (behaviour is not UniversalAdditionalCameraData) behaviour.enabled = false;
                }
                foreach (var dragon in FindObjectsByType<WowDragonController>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    dragon.enabled = false;

                // DontDestroyOnLoad only applies to root objects, so the camera is unparented
                // first; passing true keeps its world pose.
                camera.transform.SetParent(null, true);
                DontDestroyOnLoad(camera.gameObject);
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            if (failure != null)
            {
                Fail(failure);
                yield break;
            }

            // Gives the scene one full frame, plus end of frame, to apply the new lunar day and
            // time before the controller's exposure is read.
            yield return null;
            yield return new WaitForEndOfFrame();

            try
            {
                // The phase-aware Volume must be active and sit on the controller's own
                // GameObject. The runtime fallback must be unused, and exposure must be at most
                // -2.7 EV.
                if (controller.PhaseAwareVolume == null
                    || controller.PhaseAwareVolume.gameObject != controller.gameObject
                    || !controller.PhaseAwareVolume.isActiveAndEnabled)
                    throw new InvalidOperationException("The canonical phase-aware Volume is not active on its controller at runtime.");
                if (controller.UsingRuntimeVolumeFallback)
                    throw new InvalidOperationException("The standalone player required the forbidden runtime Volume fallback.");
                if (controller.CurrentPostExposure > -2.7f)
                    throw new InvalidOperationException($"New-moon exposure is too bright ({controller.CurrentPostExposure:0.00} EV).");

                // Only heightmap-drawing terrains of the gameplay scene count. They feed
                // HighestTerrainPoint and the direction scoring in WharfOutward.
                terrains = FindObjectsByType<Terrain>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                    .Where(item => item.gameObject.scene.name == "CartoonDargonVerySmall"
                        && item.drawHeightmap && item.terrainData != null)
                    .ToArray();
                waterBodies = FindObjectsByType<WaterVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                // The single WaterVolume's transform height is used as the water level by every
                // shoreline and underwater placement below.
                if (terrains.Length == 0 || waterBodies.Length != 1)
                    throw new InvalidOperationException(
                        $"Visual audit needs shipping terrain and exactly one ocean (terrains={terrains.Length}, water={waterBodies.Length}).");

                var haven = FindRequired("Generated/Sanctuary/DragonetteHavenRoost");
                var wharf = FindRequired("Generated/Shoreline/Haven Wharf/Pink Lantern Wharf");
                PositionHaven(camera, haven.position, wharf.position);
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            if (failure != null)
            {
                Fail(failure);
                yield break;
            }

            yield return null;
            // Declared outside the try blocks so later stages and the final pass log can read
            // them.
            FrameMetrics newMoonHaven = default;
            FrameMetrics newMoonWater = default;
            float daylightWaterMotion = 0f;
            Color32[] daylightWaterPixels = null;
            var riverWater = new FrameMetrics[3];
            var riverWaterPixels = new Color32[3][];
            var riverMotion = new float[3];
            FrameMetrics mountainNight = default;
            // Sampled once here, at new moon, and reported only in the pass log.
            float nightExposure = controller.CurrentPostExposure;
            try
            {
                // Measures the band from row 0 to 72% of the height. Texture2D pixels run bottom
                // to top, so this is the lower part of the image.
                newMoonHaven = Capture(camera, "shipping-haven-new-moon.png", 0f, 0.72f);
                if (newMoonHaven.Mean < 0.008f || newMoonHaven.Mean > 0.300f || newMoonHaven.P95 > 0.56f)
                    throw new InvalidOperationException($"Rendered new-moon Haven is outside contract: {newMoonHaven}.");

                var wharf = FindRequired("Generated/Shoreline/Haven Wharf/Pink Lantern Wharf");
                PositionShoreline(camera, wharf, terrains, waterBodies[0].transform.position.y);
                newMoonWater = Capture(camera, "shipping-haven-shore-new-moon.png", 0.15f, 0.70f);
                // Besides the brightness limits, the sea must show some colour and its mean blue
                // must exceed mean green by at least 0.01.
                if (newMoonWater.Mean < 0.03f || newMoonWater.Mean > 0.14f || newMoonWater.P95 > 0.32f
                    || newMoonWater.Saturation < 0.03f || newMoonWater.Blue < newMoonWater.Green + 0.01f)
                    throw new InvalidOperationException($"Rendered new-moon sea remains self-lit: {newMoonWater}.");

                // Lunar day 14 at midnight is the state the next capture labels as full moon.
                controller.SetLunarDay(14);
                controller.SetTimeOfDay(0f);
                var fullMoonHaven = FindRequired("Generated/Sanctuary/DragonetteHavenRoost");
                PositionHaven(camera, fullMoonHaven.position, wharf.position);
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            if (failure != null)
            {
                Fail(failure);
                yield break;
            }
            {
                // Twelve frames let the controller apply the new lunar day before the render.
                for (int frame = 0; frame < 12; ++frame) yield return null;
                FrameMetrics fullMoonHaven;
                try
                {
                    fullMoonHaven = Capture(camera, "shipping-haven-full-moon.png", 0f, 0.72f);
                    if (fullMoonHaven.Mean < 0.012f || fullMoonHaven.Mean > 0.380f || fullMoonHaven.P95 > 0.66f)
                        throw new InvalidOperationException($"Rendered full-moon Haven is outside contract: {fullMoonHaven}.");

                    // Time 12 is the state the following captures label as daylight.
                    controller.SetTimeOfDay(12f);
                    var revealWharf = FindRequired("Generated/Shoreline/Haven Wharf/Pink Lantern Wharf");
                    PositionShoreline(camera, revealWharf, terrains, waterBodies[0].transform.position.y);
                }
                catch (Exception exception)
                {
                    Fail(exception);
                    yield break;
                }
                for (int frame = 0; frame < 16; ++frame) yield return null;

                FrameMetrics daylightWater;
                try
                {
                    daylightWater = Capture(camera, "shipping-haven-shore-day.png", 0.15f, 0.70f, out daylightWaterPixels);
                    // Worked example: red 0.35, green 0.40, blue 0.46 gives (0.40+0.46)/2 - 0.35 =
                    // 0.08, which passes the 0.01 minimum.
                    float cyanBias = (daylightWater.Green + daylightWater.Blue) * 0.5f - daylightWater.Red;
                    if (daylightWater.Mean < 0.2f || daylightWater.Mean > 0.62f
                        || daylightWater.P95 > 0.84f || daylightWater.Saturation < 0.055f
                        || cyanBias < 0.01f || daylightWater.MaxColumnJump > 0.07f
                        || daylightWater.WaterLikeFraction < 0.12f)
                        throw new InvalidOperationException(
                            $"Rendered daylight water is blown out, grey, sand-coloured, or visibly seamed: {daylightWater}, cyanBias={cyanBias:0.000}.");
                }
                catch (Exception exception)
                {
                    Fail(exception);
                    yield break;
                }
                // Twenty-four frames separate the two daylight shore captures, so moving water
                // must change the pixels by at least 0.0025 on average.
                for (int frame = 0; frame < 24; ++frame) yield return null;
                try
                {
                    Capture(camera, "shipping-haven-shore-day-motion.png", 0.15f, 0.70f, out var daylightWaterAfter);
                    daylightWaterMotion = MeasureWaterMotion(daylightWaterPixels, daylightWaterAfter, Width, Height, 0.15f, 0.70f);
                    if (daylightWaterMotion < 0.0025f)
                        throw new InvalidOperationException($"Rendered ocean is static; moving wave proof delta={daylightWaterMotion:0.0000}.");

                    // Each river is viewed from PositionRiver's fixed offset above its target. Its
                    // pixels are kept for the motion comparison in the next stage.
                    var riverTargets = new[]
                    {
                        new Vector3(-195f, 10.285f, 110f),
                        new Vector3(210f, 10.285f, 35f),
                        new Vector3(-4f, 10.285f, -266f)
                    };
                    for (int index = 0; index < riverTargets.Length; ++index)
                    {
                        PositionRiver(camera, riverTargets[index]);
                        riverWater[index] = Capture(camera, $"shipping-river-{index + 1:00}-day.png", 0.12f, 0.88f, out riverWaterPixels[index]);
                    }
                }
                catch (Exception exception)
                {
                    Fail(exception);
                    yield break;
                }
                for (int frame = 0; frame < 16; ++frame) yield return null;
                try
                {
                    // Must match the list above entry for entry, because each capture here is
                    // compared with the pixels stored at the same index.
                    var riverTargets = new[]
                    {
                        new Vector3(-195f, 10.285f, 110f),
                        new Vector3(210f, 10.285f, 35f),
                        new Vector3(-4f, 10.285f, -266f)
                    };
                    for (int index = 0; index < riverTargets.Length; ++index)
                    {
                        PositionRiver(camera, riverTargets[index]);
                        var after = Capture(camera, $"shipping-river-{index + 1:00}-day-motion.png", 0.12f, 0.88f, out var afterPixels);
                        // Only the central 60% of columns and rows 12%–88% are compared, with no
                        // colour filter, unlike the ocean motion check.
                        riverMotion[index] = MeasureFrameMotion(
                            riverWaterPixels[index], afterPixels, Width, Height, 0.2f, 0.8f, 0.12f, 0.88f);
                        // P95 minus mean stands for highlight spread. Example: mean 0.30 and P95
                        // 0.37 give 0.07, which meets the 0.055 minimum.
                        float reflectionRange = riverWater[index].P95 - riverWater[index].Mean;
                        if (riverMotion[index] < 0.0012f || reflectionRange < 0.055f
                            || riverWater[index].MaxColumnJump > 0.035f || after.MaxColumnJump > 0.035f)
                            throw new InvalidOperationException(
                                $"Shipping river {index + 1} lacks moving reflective texture or has a hard strip edge: "
                                + $"before=[{riverWater[index]}] after=[{after}] motion={riverMotion[index]:0.0000} "
                                + $"reflectionRange={reflectionRange:0.000}.");
                    }

                    var wharf = FindRequired("Generated/Shoreline/Haven Wharf/Pink Lantern Wharf");
                    PositionUnderwater(camera, wharf, terrains, waterBodies[0].transform.position.y);
                }
                catch (Exception exception)
                {
                    Fail(exception);
                    yield break;
                }
                for (int frame = 0; frame < 16; ++frame) yield return null;
                {
                    FrameMetrics underwater;
                    FrameMetrics underwaterUpper;
                    try
                    {
                        // The full-frame band needs some colour. The upper band (58%–94% of the
                        // rows, counted from the bottom) must be bluer than red by 0.015.
                        underwater = Capture(camera, "shipping-haven-underwater-day.png", 0.05f, 0.95f);
                        if (underwater.Mean < 0.015f || underwater.Mean > 0.580f || underwater.P95 > 0.82f || underwater.Saturation < 0.025f)
                            throw new InvalidOperationException($"Rendered underwater view is outside contract: {underwater}.");
                        underwaterUpper = Capture(camera, "shipping-haven-underwater-upper-day.png", 0.58f, 0.94f);
                        if (underwaterUpper.Blue < underwaterUpper.Red + 0.015f || underwaterUpper.Saturation < 0.040f)
                            throw new InvalidOperationException($"Rendered underwater ceiling is dominated by reflected terrain: {underwaterUpper}.");

                        // The player is placed 1.2 units above the sampled summit, and the camera
                        // is aimed at the same point.
                        var summit = HighestTerrainPoint(terrains);
                        var player = GameObject.FindWithTag("Player")
                            ?? throw new InvalidOperationException(
                                "Snow visual checkpoint cannot move the missing player into the Winter Crown.");
                        player.transform.position = summit + Vector3.up * 1.2f;
                        PositionMountain(camera, summit);
                    }
                    catch (Exception exception)
                    {
                        Fail(exception);
                        yield break;
                    }
                    // Forty-five frames let the snowfall near the moved player build up before its
                    // particle count is checked.
                    for (int frame = 0; frame < 45; ++frame) yield return null;
                    FrameMetrics mountainDay;
                    try
                    {
                        var snowfall = FindFirstObjectByType<DradeRa.Snow.SnowfallFollower>();
                        var snowParticles = snowfall != null ? snowfall.GetComponent<ParticleSystem>() : null;
                        int particleCount = snowParticles != null ? snowParticles.particleCount : 0;
                        // constantMax reads the emission rate whether the curve is a constant or a
                        // range.
                        float emitRate = snowParticles != null ? snowParticles.emission.rateOverTime.constantMax : 0f;
                        if (snowParticles == null || !snowParticles.isPlaying
                            || particleCount < 12 || emitRate < 10f)
                            throw new InvalidOperationException(
                                "Winter Crown snowfall is not visibly emitting at the player: "
                                + $"follower={snowfall != null}, playing={snowParticles != null && snowParticles.isPlaying}, "
                                + $"particles={particleCount}, rate={emitRate:0.0}.");
                        mountainDay = Capture(camera, "shipping-mountain-snow-day.png", 0f, 0.78f);
                        if (mountainDay.Mean < 0.080f || mountainDay.Mean > 0.78f
                            || mountainDay.P95 > 0.95f || mountainDay.SnowLikeFraction < 0.055f)
                            throw new InvalidOperationException($"Rendered daytime mountain snow is outside contract: {mountainDay}.");

                        // Returns to lunar day 0 at midnight for the final night capture of the
                        // same mountain view.
                        controller.SetLunarDay(0);
                        controller.SetTimeOfDay(0f);
                    }
                    catch (Exception exception)
                    {
                        Fail(exception);
                        yield break;
                    }
                    for (int frame = 0; frame < 12; ++frame) yield return null;
                    try
                    {
                        mountainNight = Capture(camera, "shipping-mountain-snow-new-moon.png", 0f, 0.78f);
                        if (mountainNight.Mean < 0.006f || mountainNight.Mean > 0.300f || mountainNight.P95 > 0.56f)
                            throw new InvalidOperationException($"Rendered night mountain snow is outside contract: {mountainNight}.");

                        // One log line carries every metric, so a passing run can be compared
                        // against the thresholds afterwards.
                        UnityEngine.Debug.Log(
                            $"SHIPPING_VISUAL_AUDIT pass=True nightExposure={nightExposure:0.00} "
                            + $"newMoonHaven=[{newMoonHaven}] fullMoonHaven=[{fullMoonHaven}] "
                            + $"newMoonWater=[{newMoonWater}] daylightWater=[{daylightWater}] "
                            + $"daylightWaterMotion={daylightWaterMotion:0.0000} "
                            + $"rivers=[{string.Join(";", riverWater.Select(item => item.ToString()))}] "
                            + $"riverMotion=[{string.Join(",", riverMotion.Select(item => item.ToString("0.0000")))}] "
                            + $"underwater=[{underwater}] underwaterUpper=[{underwaterUpper}] "
                            + $"mountainDay=[{mountainDay}] mountainNight=[{mountainNight}]");

                        DradeRaSave.ClearKnownProgress();
                        DradeRaSave.EndIsolatedContractTest();
                        Application.Quit(0);
                    }
                    catch (Exception exception)
                    {
                        Fail(exception);
                    }
                }
            }
        }

        /// <summary>
        /// Shared exit for every failure. It clears and ends the isolated progress, logs the full
        /// exception, and quits with code 23 so a calling process can tell failure from the success
        /// code 0.
        /// </summary>
        private static void Fail(Exception exception)
        {
            DradeRaSave.ClearKnownProgress();
            DradeRaSave.EndIsolatedContractTest();
            Debug.LogError($"SHIPPING_NIGHT_VISUAL_AUDIT pass=False {exception}");
            Application.Quit(23);
        }

        /// <summary>
        /// Samples a 4×4 interior grid on each terrain at 1/5 to 4/5 of its size. For a 1000-unit
        /// terrain the offsets are 200, 400, 600 and 800; edges are never sampled. SampleHeight is
        /// relative to the terrain, so the terrain's own height is added. With no terrains, y stays
        /// float.MinValue.
        /// </summary>
        private static Vector3 HighestTerrainPoint(Terrain[] terrains)
        {
            var result = new Vector3(0f, float.MinValue, 0f);
            foreach (var terrain in terrains)
            {
                for (int z = 1; z < 5; ++z)
                {
                    for (int x = 1; x < 5; ++x)
                    {
                        var candidate = terrain.transform.position
                            + new Vector3(terrain.terrainData.size.x * x / 5f, 0f, terrain.terrainData.size.z * z / 5f);
                        candidate.y = terrain.SampleHeight(candidate) + terrain.transform.position.y;
                        if (candidate.y > result.y) result = candidate;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Scans every transform, including inactive ones, and builds each full path. It returns
        /// the first exact, case-sensitive match, and with unsorted search the pick among duplicate
        /// paths is unspecified.
        /// </summary>
        private static Transform FindRequired(string path)
        {
            var result = FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .FirstOrDefault(item => string.Equals(HierarchyPath(item), path, StringComparison.Ordinal));
            if (result == null) throw new InvalidOperationException($"Visual checkpoint anchor is missing: {path}");
            return result;
        }

        /// <summary>
        /// Builds a slash-joined path from the root object down, without the scene name.
        /// </summary>
        private static string HierarchyPath(Transform transform)
        {
            string path = transform.name;
            while (transform.parent != null)
            {
                transform = transform.parent;
                path = transform.name + "/" + path;
            }
            return path;
        }

        /// <summary>
        /// Horizontal unit direction from roost to wharf. The 4 threshold on the squared length
        /// means the two must be at least 2 units apart horizontally.
        /// </summary>
        private static Vector3 Outward(Vector3 roost, Vector3 wharf)
        {
            var flat = Vector3.ProjectOnPlane(wharf - roost, Vector3.up);
            if (flat.sqrMagnitude < 4f)
                throw new InvalidOperationException("Haven roost and wharf no longer define a stable shoreline direction.");
            return flat.normalized;
        }

        /// <summary>
        /// Places the camera 19 units from the roost on the side away from the wharf, 9 units to
        /// the side and 7 up. It looks at a point 3 units above the roost with a 58° field of view.
        /// </summary>
        private static void PositionHaven(Camera camera, Vector3 roost, Vector3 wharf)
        {
            var outward = Outward(roost, wharf);
            var side = Vector3.Cross(Vector3.up, outward);
            var position = roost - outward * 19f + side * 9f + Vector3.up * 7f;
            SetPerspective(camera, position, roost + Vector3.up * 3f, 58f);
        }

        private static Vector3 OceanSurveyOrigin()
        {
            var exactLayout = FindRequired("Generated/Sanctuary/Haven Exact Layout");
            return exactLayout.TransformPoint(OceanSurveyHavenPoint);
        }

        /// <summary>
        /// Tries 16 horizontal directions, 22.5° apart, from the ocean survey origin; index 0 is +Z
        /// and index 4 is +X. The lowest terrain score wins, and ties go to the direction most
        /// aligned with away-from-roost. The wharf's forward axis is only a fallback for that
        /// alignment when the origin is within 2 units of the roost, and is logged.
        /// </summary>
        private static Vector3 WharfOutward(Transform wharf, Terrain[] terrains, float waterLevel)
        {
            var preferred = Vector3.ProjectOnPlane(wharf.forward, Vector3.up);
            if (preferred.sqrMagnitude < 0.25f)
                throw new InvalidOperationException("The physical Haven wharf no longer defines a horizontal sea-facing axis.");
            preferred.Normalize();
            var roost = FindRequired("Generated/Sanctuary/DragonetteHavenRoost");
            var origin = OceanSurveyOrigin();
            var awayFromHaven = Vector3.ProjectOnPlane(origin - roost.position, Vector3.up);
            awayFromHaven = awayFromHaven.sqrMagnitude >= 4f ? awayFromHaven.normalized : preferred;
            var candidates = Enumerable.Range(0, 16)
                .Select(index =>
                {
                    float angle = index * Mathf.PI * 2f / 16f;
                    var direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                    float terrainScore = DirectionTerrainScore(origin, direction, terrains, waterLevel);
                    return (Direction: direction, TerrainScore: terrainScore,
                        Outwardness: Vector3.Dot(direction, awayFromHaven));
                })
                .OrderBy(item => item.TerrainScore)
                .ThenByDescending(item => item.Outwardness)
                .ToArray();
            var selected = candidates[0];
            UnityEngine.Debug.Log(
                $"SHIPPING_VISUAL_VIEW wharf={wharf.position:F3} oceanSurvey={origin:F3} axis={preferred:F3} "
                + $"awayFromRoost={awayFromHaven:F3} selected={selected.Direction:F3} "
                + $"terrainScore={selected.TerrainScore:0.00} radialCandidates={candidates.Length} source=openWaterSearch.");
            return selected.Direction;
        }

        /// <summary>
        /// Probes at 12, 24, 48 and 80 units. A probe outside every terrain's XZ bounds subtracts
        /// 4, so open space scores best. Otherwise the highest covering terrain adds its height
        /// above water, plus 8 more when it is over 1 unit above. Example: probes at 0.5 and 3
        /// units above water add 0.5 and 11.
        /// </summary>
        private static float DirectionTerrainScore(Vector3 origin, Vector3 direction, Terrain[] terrains,
            float waterLevel)
        {
            float score = 0f;
            foreach (float distance in new[] { 12f, 24f, 48f, 80f })
            {
                var probe = origin + direction * distance;
                var hits = terrains
                    .Where(item => probe.x >= item.transform.position.x && probe.z >= item.transform.position.z
                        && probe.x <= item.transform.position.x + item.terrainData.size.x
                        && probe.z <= item.transform.position.z + item.terrainData.size.z)
                    .Select(item => item.SampleHeight(probe) + item.transform.position.y)
                    .ToArray();
                if (hits.Length == 0)
                {
                    score -= 4f;
                    continue;
                }
                float height = hits.Max();
                score += Mathf.Max(0f, height - waterLevel) + (height > waterLevel + 1f ? 8f : 0f);
            }
            return score;
        }

        /// <summary>
        /// The camera sits 96 units out along the chosen direction, at least 3.2 above the origin
        /// and 3.8 above the water. It looks at a point 196 out, 0.4 above the water, so the sea
        /// fills the view ahead.
        /// </summary>
        private static void PositionShoreline(Camera camera, Transform wharf, Terrain[] terrains, float waterLevel)
        {
            var outward = WharfOutward(wharf, terrains, waterLevel);
            var origin = OceanSurveyOrigin();
            var position = origin + outward * 96f;
            position.y = Mathf.Max(origin.y + 3.2f, waterLevel + 3.8f);
            var target = origin + outward * 196f;
            target.y = waterLevel + 0.4f;
            SetPerspective(camera, position, target, 58f);
        }

        /// <summary>
        /// The camera is 112 units out and 7.5 below the water level, looking 90 units further and
        /// 6 units down.
        /// </summary>
        private static void PositionUnderwater(Camera camera, Transform wharf, Terrain[] terrains, float waterLevel)
        {
            var outward = WharfOutward(wharf, terrains, waterLevel);
            var position = OceanSurveyOrigin() + outward * 112f;
            position.y = waterLevel - 7.5f;
            var target = position + outward * 90f + Vector3.down * 6f;
            SetPerspective(camera, position, target, 62f);
        }

        /// <summary>
        /// The offset is in world axes, so the view direction is the same whatever the terrain's
        /// layout.
        /// </summary>
        private static void PositionMountain(Camera camera, Vector3 target)
        {
            var position = target + new Vector3(-48f, 24f, -48f);
            SetPerspective(camera, position, target + Vector3.up * 2f, 55f);
        }

        /// <summary>
        /// 42 units up and 16 back along -Z with a 44° field of view gives a steep downward view of
        /// the river target.
        /// </summary>
        private static void PositionRiver(Camera camera, Vector3 target)
        {
            var position = target + new Vector3(0f, 42f, -16f);
            SetPerspective(camera, position, target, 44f);
        }

        /// <summary>
        /// Every placement resets the projection, the clip range and the skybox clear, and
        /// re-enables post-processing, so earlier camera state cannot leak into a capture.
        /// </summary>
        private static void SetPerspective(Camera camera, Vector3 position, Vector3 target, float fieldOfView)
        {
            camera.orthographic = false;
            camera.fieldOfView = fieldOfView;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 1200f;
            camera.transform.SetPositionAndRotation(position, Quaternion.LookRotation(target - position, Vector3.up));
            camera.clearFlags = CameraClearFlags.Skybox;
            camera.GetUniversalAdditionalCameraData().renderPostProcessing = true;
        }

        /// <summary>
        /// Same as the overload below, with the pixel copy discarded.
        /// </summary>
        private static FrameMetrics Capture(Camera camera, string fileName, float minimumY = 0f, float maximumY = 1f)
        {
            return Capture(camera, fileName, minimumY, maximumY, out _);
        }

        /// <summary>
        /// Renders straight into a temporary target, reads it into an RGB24 texture through
        /// RenderTexture.active, and overwrites the PNG of that name in persistentDataPath. The
        /// finally block restores the camera target and the active texture and frees both textures
        /// even when writing or measuring throws.
        /// </summary>
        private static FrameMetrics Capture(Camera camera, string fileName, float minimumY, float maximumY,
            out Color32[] pixels)
        {
            var target = RenderTexture.GetTemporary(Width, Height, 24, RenderTextureFormat.ARGB32);
            var texture = new Texture2D(Width, Height, TextureFormat.RGB24, false);
            var previousCameraTarget = camera.targetTexture;
            var previousActive = RenderTexture.active;
            try
            {
                camera.targetTexture = target;
                UnityEngine.Debug.Log(
                    $"SHIPPING_VISUAL_CAPTURE file={fileName} position={camera.transform.position:F3} "
                    + $"rotation={camera.transform.eulerAngles:F3} fov={camera.fieldOfView:0.0}");
                camera.Render();
                RenderTexture.active = target;
                texture.ReadPixels(new Rect(0, 0, Width, Height), 0, 0);
                texture.Apply(false);
                File.WriteAllBytes(Path.Combine(Application.persistentDataPath, fileName), texture.EncodeToPNG());
                pixels = texture.GetPixels32();
                return Measure(pixels, Width, Height, minimumY, maximumY);
            }
            finally
            {
                camera.targetTexture = previousCameraTarget;
                RenderTexture.active = previousActive;
                Destroy(texture);
                RenderTexture.ReleaseTemporary(target);
            }
        }

        /// <summary>
        /// Compares every second row and column in the band. Only pixels that look water-like in
        /// either frame count (in 0–255 units, blue over red by 15 and green over red by 10). Each
        /// difference is the channel sum over 765, so channel differences of 6, 9 and 12 give
        /// 27/765 ≈ 0.035.
        /// </summary>
        private static float MeasureWaterMotion(Color32[] before, Color32[] after,
            int width, int height, float minimumY, float maximumY)
        {
            if (before == null || after == null || before.Length != after.Length) return 0f;
            // For a height of 1080 and a band of 0.15–0.70, rows 162 to 755 are used. The clamp
            // keeps at least one row.
            int minimumRow = Mathf.Clamp(Mathf.FloorToInt(height * minimumY), 0, height - 1);
            int maximumRow = Mathf.Clamp(Mathf.CeilToInt(height * maximumY), minimumRow + 1, height);
            double difference = 0.0;
            int samples = 0;
            for (int row = minimumRow; row < maximumRow; row += 2)
            {
                for (int column = 0; column < width; column += 2)
                {
                    int index = row * width + column;
                    var begin = before[index];
                    var finish = after[index];
                    bool waterLike = (begin.b > begin.r + 15 && begin.g > begin.r + 10)
                        || (finish.b > finish.r + 15 && finish.g > finish.r + 10);
                    if (!waterLike) continue;
                    difference += (Mathf.Abs(begin.r - finish.r) + Mathf.Abs(begin.g - finish.g)
                        + Mathf.Abs(begin.b - finish.b)) / 765.0;
                    ++samples;
                }
            }
            // With 1000 or fewer water-like samples the result is 0, which then fails the caller's
            // minimum motion check.
            return samples > 1000 ? (float)(difference / samples) : 0f;
        }

        /// <summary>
        /// The same per-pixel difference as MeasureWaterMotion, but inside a column band as well as
        /// a row band and over every sampled pixel. With 1920 width, 0.2–0.8 means columns 384 to
        /// 1535.
        /// </summary>
        private static float MeasureFrameMotion(Color32[] before, Color32[] after,
            int width, int height, float minimumX, float maximumX, float minimumY, float maximumY)
        {
            if (before == null || after == null || before.Length != after.Length) return 0f;
            int minimumColumn = Mathf.Clamp(Mathf.FloorToInt(width * minimumX), 0, width - 1);
            int maximumColumn = Mathf.Clamp(Mathf.CeilToInt(width * maximumX), minimumColumn + 1, width);
            int minimumRow = Mathf.Clamp(Mathf.FloorToInt(height * minimumY), 0, height - 1);
            int maximumRow = Mathf.Clamp(Mathf.CeilToInt(height * maximumY), minimumRow + 1, height);
            double difference = 0.0;
            int samples = 0;
            for (int row = minimumRow; row < maximumRow; row += 2)
            {
                for (int column = minimumColumn; column < maximumColumn; column += 2)
                {
                    int index = row * width + column;
                    var begin = before[index];
                    var finish = after[index];
                    difference += (Mathf.Abs(begin.r - finish.r) + Mathf.Abs(begin.g - finish.g)
                        + Mathf.Abs(begin.b - finish.b)) / 765.0;
                    ++samples;
                }
            }
            return samples > 1000 ? (float)(difference / samples) : 0f;
        }

        /// <summary>
        /// One pass over the band collects Rec. 709 luminance, mean channels, chroma, per-column
        /// luminance sums and the snow and water counts. Sorting the luminance gives the 95th
        /// percentile.
        /// </summary>
        private static FrameMetrics Measure(Color32[] pixels, int width, int height, float minimumY, float maximumY)
        {
            // Example: band 0–0.72 at height 1080 gives rows 0 to 777, so 778 × 1920 = 1,493,760
            // samples. The P95 index is then 1,419,072.
            int minimumRow = Mathf.Clamp(Mathf.FloorToInt(height * minimumY), 0, height - 1);
            int maximumRow = Mathf.Clamp(Mathf.CeilToInt(height * maximumY), minimumRow + 1, height);
            var luminance = new float[(maximumRow - minimumRow) * width];
            double meanLuminance = 0, meanR = 0, meanG = 0, meanB = 0, meanSaturation = 0;
            int snowLike = 0, waterLike = 0;
            var columnTotals = new double[width];
            int rows = maximumRow - minimumRow;
            int output = 0;
            for (int y = minimumRow; y < maximumRow; ++y)
            {
                for (int x = 0; x < width; ++x)
                {
                    var pixel = pixels[y * width + x];
                    float red = pixel.r / 255f, green = pixel.g / 255f, blue = pixel.b / 255f;
                    float value = 0.2126f * red + 0.7152f * green + 0.0722f * blue;
                    luminance[output++] = value;
                    meanLuminance += value; meanR += red; meanG += green; meanB += blue;
                    meanSaturation += Mathf.Max(red, Mathf.Max(green, blue)) - Mathf.Min(red, Mathf.Min(green, blue));
                    columnTotals[x] += value;
                    float saturation = Mathf.Max(red, Mathf.Max(green, blue)) - Mathf.Min(red, Mathf.Min(green, blue));
                    // First snow test: mid-to-bright pixels where blue and green both exceed red,
                    // while blue is not far above green.
                    bool iceSeaOrIsland = value > 0.34f && value < 0.94f
                        && blue > red + 0.025f && green > red + 0.015f && blue - green < 0.16f;
                    // Second snow test: bright, low-chroma pixels whose blue and green are not
                    // more than 0.03 below red.
                    bool cyanReflection = value > 0.62f && value < 0.96f && saturation < 0.12f
                        && blue + 0.03f >= red && green + 0.03f >= red;
                    if (iceSeaOrIsland || cyanReflection) snowLike++;
                    // Water needs blue over red by 0.06, green over red by 0.04, and chroma above
                    // 0.12.
                    if (blue > red + 0.06f && green > red + 0.04f
                        && Mathf.Max(red, Mathf.Max(green, blue)) - Mathf.Min(red, Mathf.Min(green, blue)) > 0.12f)
                        waterLike++;
                }
            }
            Array.Sort(luminance);
            float maximumColumnJump = 0f;
            // Column means are over the band's rows, so a single bright column in an otherwise
            // even frame yields a large jump.
            for (int x = 1; x < width; ++x)
            {
                float before = (float)(columnTotals[x - 1] / rows);
                float after = (float)(columnTotals[x] / rows);
                maximumColumnJump = Mathf.Max(maximumColumnJump, Mathf.Abs(after - before));
            }
            return new FrameMetrics(
                (float)(meanLuminance / luminance.Length),
                luminance[Mathf.FloorToInt(luminance.Length * 0.95f)],
                (float)(meanR / luminance.Length), (float)(meanG / luminance.Length),
                (float)(meanB / luminance.Length), (float)(meanSaturation / luminance.Length),
                maximumColumnJump,
                (float)snowLike / luminance.Length, (float)waterLike / luminance.Length);
        }
    }
}
