/*
 * Captures day and night PNGs of the Adolescent prefab for each dragonette palette to check the
 * night glow, and runs only when the command-line switch is present. Install runs before the first
 * scene loads, starts an isolated save and creates a persistent object. Its Start coroutine steps
 * RunAudit by hand, so an exception from any step is logged as a failure and quits with code 1,
 * while normal completion quits with 0. RunAudit loads the shipping scene, waits for the ocean
 * scene, the atmosphere controller and the main camera, then hides UI and disables camera scripts
 * and dragon controllers. For each palette it spawns the prefab on dry Haven terrain, lights and
 * frames it, and writes PNGs through Capture, with the helpers throwing whenever their setup
 * cannot be met.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using DradeRa.Creatures.Dragonettes;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Atmosphere
{
    /// <summary>
    /// Review-only visual capture of the dragonette night glow.
    /// Runs only when -dragonNightGlowVisualAudit is supplied.
    /// </summary>
    public sealed class DragonNightGlowVisualAudit : MonoBehaviour
    {
        /// <summary>
        /// Matched case-insensitively against every command-line argument; any one match enables
        /// the audit.
        /// </summary>
        private const string Argument = "-dragonNightGlowVisualAudit";
        /// <summary>
        /// Fixed capture size, which matches the 16:9 aspect that PositionCamera forces.
        /// </summary>
        private const int CaptureWidth = 1280;
        private const int CaptureHeight = 720;
        /// <summary>
        /// Hierarchy paths passed to GameObject.Find; the horizontal offset from the wharf to the
        /// roost gives the inland direction used to pick review ground.
        /// </summary>
        private const string RoostPath = "Generated/Sanctuary/DragonetteHavenRoost";
        private const string WharfPath = "Generated/Shoreline/Haven Wharf/Pink Lantern Wharf";

        /// <summary>
        /// Scans the process arguments again on each access.
        /// </summary>
        public static bool IsRequested
        {
            get
            {
                return System.Environment.GetCommandLineArgs()
                    .Any(value => string.Equals(value, Argument, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// When the switch is absent this returns at once, so normal play creates no audit object.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            if (!IsRequested)
                return;

            try
            {
                // The isolated save is set up and known progress is cleared before any scene
                // loads; if either call throws, the run quits with code 1 and the audit object is
                // never created.
                DradeRaSave.BeginIsolatedContractTest("DragonNightGlowVisual");
                DradeRaSave.ClearKnownProgress();
            }
            catch (Exception exception)
            {
                Debug.LogError($"DRAGON_NIGHT_GLOW_AUDIT pass=False initialization={exception}");
                Application.Quit(1);
                return;
            }

            GameObject objectRoot = new GameObject(nameof(DragonNightGlowVisualAudit));
            // Keeps the object, and so its Start coroutine, alive through the single-mode scene
            // load that RunAudit may start.
            DontDestroyOnLoad(objectRoot);
            objectRoot.AddComponent<DragonNightGlowVisualAudit>();
        }

        /// <summary>
        /// C# forbids yield return inside a try that has a catch, so only MoveNext and Current sit
        /// in the try, and the yield happens outside it.
        /// </summary>
        private IEnumerator Start()
        {
            IEnumerator audit = RunAudit();
            while (true)
            {
                bool moved;
                object yielded = null;
                try
                {
                    moved = audit.MoveNext();
                    if (moved)
                        yielded = audit.Current;
                }
                catch (Exception exception)
                {
                    Debug.LogError($"DRAGON_NIGHT_GLOW_AUDIT pass=False reason={exception}");
                    (audit as IDisposable)?.Dispose();
                    Application.Quit(1);
                    yield break;
                }
                if (!moved)
                    break;
                // Passes RunAudit's yielded value through unchanged; RunAudit yields only null, so
                // each step waits one frame.
                yield return yielded;
            }
            // Reached only when RunAudit finishes without throwing.
            Application.Quit(0);
        }

        private IEnumerator RunAudit()
        {
            Scene scene = SceneManager.GetActiveScene();
            // Loads the shipping scene only if it is not already active, and treats a null load
            // operation as a failure.
            if (scene.name != "CartoonDargonVerySmall")
            {
                var load = SceneManager.LoadSceneAsync("CartoonDargonVerySmall", LoadSceneMode.Single);
                if (load == null)
                    throw new InvalidOperationException("Could not begin loading the shipping scene.");
                while (!load.isDone)
                    yield return null;
            }

            // Waits up to 45 seconds of real time for ShippingOcean, the atmosphere controller and
            // a main camera, leaving as soon as all three exist; the checks below turn a timeout
            // into a specific exception.
            float deadline = Time.realtimeSinceStartup + 45f;
            while ((!SceneManager.GetSceneByName("ShippingOcean").isLoaded
                    || FantasyDayNightController.Active == null
                    || Camera.main == null)
                   && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            if (!SceneManager.GetSceneByName("ShippingOcean").isLoaded)
                throw new InvalidOperationException("ShippingOcean did not load before timeout.");
            FantasyDayNightController controller = FantasyDayNightController.Active
                ?? throw new InvalidOperationException("Atmosphere unavailable after timeout.");
            Camera camera = Camera.main ?? throw new InvalidOperationException("Main Camera unavailable after timeout.");
            // The body comes only from the canonical catalog.
            DragonetteVisualCatalog catalog = FindCanonicalCatalog()
                ?? throw new InvalidOperationException("Canonical visual catalog unavailable in shipping scene.");
            // The catalog must hold exactly 40 entries; any other count fails the audit before
            // anything is spawned.
            if (catalog.Entries.Count != 40)
            {
                throw new InvalidOperationException(
                    $"Canonical catalog contains {catalog.Entries.Count} rather than forty cells.");
            }

            // Hide all UI so it cannot occlude the body in the capture.
            foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                canvas.gameObject.SetActive(false);

            // Disables every script on the camera except the URP camera data, so those scripts
            // stop running while PositionCamera sets the view.
            foreach (MonoBehaviour behaviour in camera.GetComponents<MonoBehaviour>())
            {
                if (behaviour != null
                    && behaviour.GetType().Name != "UniversalAdditionalCameraData")
                {
                    behaviour.enabled = false;
                }
            }
            foreach (WowDragonController dragon in
                     FindObjectsByType<WowDragonController>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                dragon.enabled = false;
            }
            // Detaching with worldPositionStays keeps the camera where it is, and the positions
            // set later are no longer offset by a parent.
            camera.transform.SetParent(null, true);

            Vector3 reviewPoint = HavenGroundPoint();
            // PNGs go to a DragonNightGlowAudit folder under persistentDataPath; CreateDirectory
            // does nothing if that folder already exists.
            string output = Path.Combine(Application.persistentDataPath, "DragonNightGlowAudit");
            Directory.CreateDirectory(output);
            // Every specimen is parented here, and the outer finally destroys this root whether
            // the loop finishes or throws.
            GameObject reviewRoot = new GameObject("Dragon Night Glow Review (temporary Haven ground)");
            try
            {
                int captured = 0;
                // Goes through every DragonettePalette value in enum order; each value must have
                // an Adolescent prefab in the catalog, or the audit throws.
                foreach (DragonettePalette palette in
                         Enum.GetValues(typeof(DragonettePalette)).Cast<DragonettePalette>())
                {
                    if (!catalog.TryGet(
                            palette,
                            DragonetteDevelopmentStage.Adolescent,
                            out GameObject prefab)
                        || prefab == null)
                    {
                        throw new InvalidOperationException($"Canonical catalog lacks {palette}/Adolescent.");
                    }

                    GameObject specimen = Instantiate(prefab, reviewRoot.transform);
                    specimen.name = $"{palette} canonical Adolescent night glow review";
                    try
                    {
                        // Freeze animation so the body holds still for the capture.
                        foreach (Animator animator in specimen.GetComponentsInChildren<Animator>(true))
                            animator.enabled = false;
                        // Places the specimen at the ground point, measures it, then raises it so
                        // its lowest renderer sits 3 cm above the ground. For example, with ground
                        // y 5.0 and bounds min y 4.8 it rises 0.23, and the bounds are measured
                        // again after the move.
                        specimen.transform.position = reviewPoint;
                        Bounds bounds = BodyBounds(specimen);
                        specimen.transform.position += Vector3.up * (reviewPoint.y - bounds.min.y + 0.03f);
                        bounds = BodyBounds(specimen);
                        // Reuses the glow component and its "Dragon Night Glow" child light if the
                        // prefab already has them, otherwise adds them; the light is centred on
                        // the body bounds before Configure is called.
                        DragonNightGlow glow = specimen.GetComponent<DragonNightGlow>();
                        if (glow == null)
                            glow = specimen.AddComponent<DragonNightGlow>();
                        Transform lightTransform = specimen.transform.Find("Dragon Night Glow");
                        if (lightTransform == null)
                        {
                            var lightRoot = new GameObject("Dragon Night Glow");
                            lightRoot.transform.SetParent(specimen.transform, false);
                            lightTransform = lightRoot.transform;
                        }
                        lightTransform.position = bounds.center;
                        Light light = lightTransform.GetComponent<Light>();
                        if (light == null)
                            light = lightTransform.gameObject.AddComponent<Light>();
                        glow.Configure(controller, light, palette);
                        glow.RefreshBodyRenderers();

                        // Frames the body, sets the time to noon and waits 14 frames before the
                        // day capture.
                        PositionCamera(camera, bounds);
                        controller.SetTimeOfDay(12f);
                        for (int frame = 0; frame < 14; frame++)
                            yield return null;
                        string basename = "dragon-night-glow-" + palette.ToString().ToLowerInvariant();
                        Capture(camera, Path.Combine(output, basename + "-day.png"));

                        // Night capture at midnight of lunar day zero.
                        controller.SetLunarDay(0);
                        controller.SetTimeOfDay(0f);
                        for (int frame = 0; frame < 14; frame++)
                            yield return null;
                        // The night capture is written only if emission renderers are active, the
                        // emission keyword is in use and the local light is selected; the light
                        // failure message reports the root, light and camera positions.
                        if (glow.ActiveEmissionRendererCount == 0
                            || !glow.UsesEmissionKeyword)
                        {
                            throw new InvalidOperationException(
                                $"{palette} body emission unavailable on canonical prefab.");
                        }
                        if (!glow.IsLocalLightSelected)
                        {
                            throw new InvalidOperationException(
                                $"{palette} nearby point light was not selected " +
                                $"(root={glow.transform.position}, light={light.transform.position}, " +
                                $"camera={camera.transform.position}).");
                        }
                        Capture(camera, Path.Combine(output, basename + "-night.png"));
                        bool selected = glow.IsLocalLightSelected;
                        int emissionCount = glow.ActiveEmissionRendererCount;

                        // Only Purple gets an extra night capture with the glow component
                        // disabled, taken after two frames.
                        if (palette == DragonettePalette.Purple)
                        {
                            // Comparison capture with the glow effect disabled.
                            glow.enabled = false;
                            for (int frame = 0; frame < 2; frame++)
                                yield return null;
                            Capture(camera, Path.Combine(output, basename + "-night-effect-off.png"));
                        }

                        Debug.Log(
                            $"DRAGON_NIGHT_GLOW_CAPTURE palette={palette} stage=Adolescent " +
                            $"emissionRenderers={emissionCount} localLightSelected={selected} " +
                            $"bounds={bounds} ground={reviewPoint} output='{output}'");
                        captured++;
                    }
                    finally
                    {
                        // Destroys the specimen even when a check throws; Destroy takes effect at
                        // the end of the frame, and the yield below lets that frame pass before
                        // the next palette.
                        Destroy(specimen);
                    }
                    yield return null;
                }

                Debug.Log(
                    $"DRAGON_NIGHT_GLOW_AUDIT pass=True palettes={captured} stage=Adolescent " +
                    "comparison=purple-night-effect-off ground=shippingHavenTerrain " +
                    "isolatedSave=True " +
                    $"output='{output}'");
            }
            finally
            {
                Destroy(reviewRoot);
            }
        }

        /// <summary>
        /// Uses the first gallery found in the loaded scenes, inactive ones included, and falls
        /// back to a Resources prefab. The catalog is read from the private "catalog" instance
        /// field by reflection; the result is null if there is no gallery, no such field, or a
        /// value of another type.
        /// </summary>
        private static DragonetteVisualCatalog FindCanonicalCatalog()
        {
            var gallery = FindObjectsByType<DragonetteAnimationGallery>(
                    FindObjectsInactive.Include,
                    FindObjectsSortMode.None)
                .FirstOrDefault();
            if (gallery == null)
            {
                // The component is read from the prefab asset itself, without instantiating it.
                var galleryObject = Resources.Load<GameObject>("DragonetteAnimationGallery");
                if (galleryObject != null)
                    gallery = galleryObject.GetComponentInChildren<DragonetteAnimationGallery>(true);
            }
            return gallery == null
                ? null
                : typeof(DragonetteAnimationGallery)
                    .GetField("catalog", BindingFlags.NonPublic | BindingFlags.Instance)?
                    .GetValue(gallery) as DragonetteVisualCatalog;
        }

        private static Vector3 HavenGroundPoint()
        {
            Transform roost = GameObject.Find(RoostPath)?.transform
                ?? throw new InvalidOperationException($"Missing {RoostPath}.");
            Transform wharf = GameObject.Find(WharfPath)?.transform
                ?? throw new InvalidOperationException($"Missing {WharfPath}.");
            // This is the horizontal offset from the wharf to the roost; a squared length under 4
            // means the two are less than 2 m apart, and the run fails.
            Vector3 inland = Vector3.ProjectOnPlane(roost.position - wharf.position, Vector3.up);
            if (inland.sqrMagnitude < 4f)
                throw new InvalidOperationException("Haven inland axis collapsed.");
            AbstractOcclusion.WebGpuWater.WaterVolume ocean = FindObjectsByType<AbstractOcclusion.WebGpuWater.WaterVolume>(
                    FindObjectsInactive.Include,
                    FindObjectsSortMode.None)
                .FirstOrDefault()
                ?? throw new InvalidOperationException("Shipping ocean unavailable for Haven ground clearance.");
            // Tries points 12, 18, 24 and 30 m past the roost in that order and returns the first
            // that lies on an active terrain and above the water. For example, a 12 m point off
            // every terrain is skipped and 18 m is tried next.
            foreach (float distance in new[] { 12f, 18f, 24f, 30f })
            {
                Vector3 ground = roost.position + inland.normalized * distance;
                // A terrain is chosen when the point falls inside its XZ rectangle, from its
                // position to its position plus its size, with the edges counted as inside.
                Terrain terrain = Terrain.activeTerrains.FirstOrDefault(item =>
                {
                    Vector3 origin = item.transform.position;
                    Vector3 size = item.terrainData.size;
                    return ground.x >= origin.x && ground.x <= origin.x + size.x
                        && ground.z >= origin.z && ground.z <= origin.z + size.z;
                });
                if (terrain == null)
                    continue;
                // SampleHeight is relative to the terrain, so the terrain's own y is added to get
                // the world height.
                ground.y = terrain.SampleHeight(ground) + terrain.transform.position.y;
                // Accept only ground at least one metre above the ocean surface.
                if (ground.y > ocean.transform.position.y + 1.0f)
                    return ground;
            }
            throw new InvalidOperationException("No dry shipping terrain found 12–30m inland of Haven roost.");
        }

        private static Bounds BodyBounds(GameObject specimen)
        {
            // Searches inactive children too, but keeps only renderers that are enabled and active
            // in the hierarchy.
            Renderer[] active = specimen.GetComponentsInChildren<Renderer>(true)
                .Where(item => item != null && item.enabled && item.gameObject.activeInHierarchy)
                .ToArray();
            if (active.Length == 0)
                throw new InvalidOperationException($"No active body renderer on {specimen.name}.");
            // Starts from the first renderer's bounds rather than a default Bounds, so the world
            // origin is not pulled into the union.
            Bounds result = active[0].bounds;
            foreach (Renderer renderer in active.Skip(1))
                result.Encapsulate(renderer.bounds);
            // Rejects bounds less than 5 cm tall or with a diagonal longer than 100 m.
            if (result.size.y < 0.05f || result.size.magnitude > 100f)
                throw new InvalidOperationException($"Invalid renderer bounds for {specimen.name}: {result}.");
            return result;
        }

        private static void PositionCamera(Camera camera, Bounds bounds)
        {
            camera.orthographic = false;
            camera.fieldOfView = 52f;
            camera.aspect = 16f / 9f;
            // Takes the largest vertical half-size that must fit: the height extent, the width
            // extent divided by the aspect, or the depth extent, each plus 50%. For example,
            // extents (1.6, 0.5, 0.4) give max(0.5, 0.9, 0.4) × 1.5 = 1.35.
            float vertical = Mathf.Max(
                bounds.extents.y,
                bounds.extents.x / camera.aspect,
                bounds.extents.z) * 1.5f;
            // This is the distance at which that half-size fills half of the 52° view: 1.35 / tan
            // 26° ≈ 2.77, so the 2.8 m floor applies. Distances above 18 m are rejected.
            float distance = Mathf.Max(
                2.8f,
                vertical / Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad));
            if (distance > 18f)
                throw new InvalidOperationException($"Character too large for local light review: {bounds}.");
            Vector3 center = bounds.center;
            // Places the camera at that distance from the centre along a fixed direction toward
            // negative x and z and slightly up, looking back at the centre.
            camera.transform.position = center + new Vector3(-0.62f, 0.22f, -0.75f).normalized * distance;
            camera.transform.rotation = Quaternion.LookRotation(
                center - camera.transform.position,
                Vector3.up);
            camera.nearClipPlane = 0.05f;
        }

        /// <summary>
        /// Renders the camera once into a temporary target with a 24-bit depth buffer, reads it
        /// into an RGBA32 texture and writes a PNG. The finally block restores the camera target
        /// and the active render texture and releases both textures even if the write fails.
        /// </summary>
        private static void Capture(Camera camera, string path)
        {
            RenderTexture oldTarget = camera.targetTexture;
            RenderTexture active = RenderTexture.active;
            RenderTexture target = RenderTexture.GetTemporary(CaptureWidth, CaptureHeight, 24, RenderTextureFormat.ARGB32);
            Texture2D image = new Texture2D(CaptureWidth, CaptureHeight, TextureFormat.RGBA32, false);
            try
            {
                camera.targetTexture = target;
                camera.Render();
                // ReadPixels copies from RenderTexture.active, so the target must be made active
                // first.
                RenderTexture.active = target;
                image.ReadPixels(new Rect(0, 0, CaptureWidth, CaptureHeight), 0, 0);
                image.Apply(false, false);
                File.WriteAllBytes(path, image.EncodeToPNG());
            }
            finally
            {
                camera.targetTexture = oldTarget;
                RenderTexture.active = active;
                RenderTexture.ReleaseTemporary(target);
                Destroy(image);
            }
        }
    }
}
