/*
 * Review coroutines and helpers for the Lagoonveil scene: they save PNG stills from the main
 * camera under fixed day, new-moon and full-moon lighting, lay an untextured grey mesh over a
 * window of the terrain heightmap, test a camera eye point against terrain and cave colliders with
 * raycasts, and grab the presented framebuffer. Each capture routine first records the camera
 * pose, field of view, render targets and clock hour, then changes them, and puts them back in a
 * finally block, so a failing Require still leaves the scene as it was. BeginWaterfallClayReview
 * works the other way: it returns a delegate that undoes its changes, and the caller must invoke
 * it. Stills are written into the folder held in output.
 */
using System.Collections;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Environments;
using DradeRa.Fishing;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// For each story marker this renders three stills named marker-label.png. The camera sits
        /// 3.4 units along the marker's forward and 1.1 above it, and looks at a point 0.45 above
        /// the pivot; a marker at the origin facing +Z gives a camera at (0, 1.1, 3.4).
        /// </summary>
        IEnumerator CaptureLagoonveilStoryViews()
        {
            var camera = UnityEngine.Camera.main;
            var clock = FantasyDayNightController.Active;
            var cameraPosition = camera.transform.position;
            var cameraRotation = camera.transform.rotation;
            var fieldOfView = camera.fieldOfView;
            // NormalizedTime times 24 turns the clock into an hour, so 0.5 becomes 12; the finally
            // block hands this back to SetTimeOfDay.
            var originalHour = clock.NormalizedTime * 24f;
            var priorTarget = camera.targetTexture;
            var priorActive = UnityEngine.RenderTexture.active;
            // Render texture and readback texture are both 1280x800, so the ReadPixels rect covers
            // the whole target; RGB24 drops alpha in the saved PNG.
            var target = UnityEngine.RenderTexture.GetTemporary(1280, 800, 24, UnityEngine.RenderTextureFormat.ARGB32);
            var pixels = new UnityEngine.Texture2D(1280, 800, UnityEngine.TextureFormat.RGB24, false);
            try
            {
                // Only LODGroups whose direct parent is named "Story marks" count; deeper
                // descendants of that object are excluded.
                var markers = UnityEngine.Object.FindObjectsByType<UnityEngine.LODGroup>(UnityEngine.FindObjectsSortMode.None)
                    .Where(l => l.transform.parent?.name == "Story marks").ToArray();
                Require(markers.Length == 3, "three original story marks load with the real detail scene");
                foreach (var marker in markers)
                {
                    // Each marker and its children must carry no collider, so the marks cannot
                    // change existing collision.
                    Require(marker.GetComponentsInChildren<UnityEngine.Collider>().Length == 0,
                        "story mark preserves actual terrain/water collision: " + marker.name);
                    // Tuple is label, hour and lunar day; a negative lunar day means no fixed day,
                    // so the override is cleared instead of set.
                    var previews = new[]
                    {
                        ("day", 12f, -1), ("new-moon", 22f, 0), ("full-moon", 22f, 14)
                    };
                    foreach (var (label, hour, phase) in previews)
                    {
                        clock.SetTimeOfDay(hour);
                        if (phase < 0) clock.ClearLunarDayOverride();
                        else clock.SetLunarDay(phase);
                        camera.transform.position = marker.transform.position +
                            marker.transform.forward * 3.4f + UnityEngine.Vector3.up * 1.1f;
                        camera.transform.LookAt(marker.transform.position + UnityEngine.Vector3.up * 0.45f);
                        camera.fieldOfView = 52f;
                        // Eight frames pass before rendering so per-frame updates can react to the
                        // new hour, lunar setting and pose.
                        for (var i = 0; i < 8; i++) yield return null;
                        // Render is called twice in a row into the temporary target, and the
                        // pixels are read after the second call.
                        camera.targetTexture = target;
                        camera.Render();
                        camera.Render();
                        // ReadPixels copies from RenderTexture.active, so the target must be made
                        // active before the read.
                        UnityEngine.RenderTexture.active = target;
                        pixels.ReadPixels(new UnityEngine.Rect(0, 0, 1280, 800), 0, 0);
                        pixels.Apply(false);
                        System.IO.File.WriteAllBytes(System.IO.Path.Combine(output,
                            marker.name + "-" + label + ".png"), pixels.EncodeToPNG());
                        // Targets are restored after each still, so the frames yielded in the next
                        // pass draw to the screen again.
                        camera.targetTexture = priorTarget;
                        UnityEngine.RenderTexture.active = priorActive;
                        UnityEngine.Debug.Log("LAGOONVEIL_STORY_CAPTURE name=" + marker.name +
                            " time=" + label + " actualGameplayCamera=True controlledCamera=True");
                    }
                }
                // Runs after every still, confirming that none of the hour and lunar changes
                // completed an expedition experience.
                Require(LagoonveilExpedition.Active.State.CompletedCount == 0,
                    "story-art camera review does not seed or award experiences");
            }
            finally
            {
                // Restores in the reverse sense of setup: targets, lens, pose, then lunar override
                // before the saved hour; the readback texture is destroyed and the temporary
                // target goes back to the pool.
                camera.targetTexture = priorTarget;
                UnityEngine.RenderTexture.active = priorActive;
                camera.fieldOfView = fieldOfView;
                camera.transform.SetPositionAndRotation(cameraPosition, cameraRotation);
                clock.ClearLunarDayOverride();
                clock.SetTimeOfDay(originalHour);
                UnityEngine.Object.Destroy(pixels);
                UnityEngine.RenderTexture.ReleaseTemporary(target);
            }
        }

        IEnumerator VerifyLagoonveilStreaming(DradeRa.Environments.IslandSceneStreamer production)
        {
            Require(false,
                "controlled streaming configuration review is Editor-only; standalone production travel remains required");
            yield break;
        }

        /// <summary>
        /// Polls the predicate once per frame for up to 45 real seconds, which timeScale does not
        /// affect, then hands one last evaluation to Require, so a predicate that turns true on the
        /// final frame still passes.
        /// </summary>
        IEnumerator WaitStream(System.Func<bool> predicate, string label)
        {
            var deadline = UnityEngine.Time.realtimeSinceStartup + 45f;
            while (!predicate() && UnityEngine.Time.realtimeSinceStartup < deadline) yield return null;
            Require(predicate(), label);
        }

        /// <summary>
        /// Hides every enabled renderer in the Lagoonveil scene and its terrain, builds a matte
        /// grey mesh from a window of the real height samples, and returns a delegate that restores
        /// all of it and destroys what was created.
        /// </summary>
        System.Action BeginWaterfallClayReview()
        {
            // Single throws unless exactly one terrain belongs to the Lagoonveil scene.
            var ground = UnityEngine.Object.FindObjectsByType<UnityEngine.Terrain>(UnityEngine.FindObjectsSortMode.None)
                .Single(t => t.gameObject.scene.name == "Lagoonveil");
            // Only renderers enabled at this moment are recorded, so the undo delegate re-enables
            // just those and leaves hidden ones hidden.
            var renderers = UnityEngine.Object.FindObjectsByType<UnityEngine.Renderer>(UnityEngine.FindObjectsSortMode.None)
                .Where(r => r.gameObject.scene.name == "Lagoonveil" && r.enabled).ToArray();
            foreach (var art in renderers) art.enabled = false;
            var wasEnabled = ground.enabled;
            ground.enabled = false;
            var data = ground.terrainData;
            var resolution = data.heightmapResolution;
            // World distance between height samples: 513 samples over 1000 units gives 1000 / 512,
            // about 1.95 units, used for both axes below.
            var spacing = data.size.x / (resolution - 1);
            // GetHeights indexes as [z, x] with values from 0 to 1, which are scaled by size.y
            // when vertices are built.
            var heights = data.GetHeights(0, 0, resolution, resolution);
            // Hole mask has one entry per cell, one fewer than the samples on each side, and true
            // marks solid surface.
            var solid = data.GetHoles(0, 0, resolution - 1, resolution - 1);
            var naturalCaveReview = System.Linq.Enumerable.Contains(
                System.Environment.GetCommandLineArgs(), "-lagoonveilNaturalCaveClay");
            var channelTreatmentReview = System.Linq.Enumerable.Contains(
                System.Environment.GetCommandLineArgs(), "-lagoonveilChannelTreatmentViews");

            // Window edges are offsets from LagoonveilAnchor in world units turned into sample
            // indices: x spans -5..+65 by default, -90..+65 for channel treatment and -125..+190
            // for the natural cave; z spans -48..+20, -48..+55 and -100..+100. With anchor x 500,
            // terrain x 0 and spacing 2, the default gives minX floor(495/2)=247 and maxX
            // ceil(565/2)=283.
            var minX = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.FloorToInt(
                (LagoonveilAnchor.x - (naturalCaveReview ? 125 : channelTreatmentReview ? 90 : 5) -
                    ground.transform.position.x) / spacing), 0, resolution - 2);
            var maxX = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.CeilToInt(
                (LagoonveilAnchor.x + (naturalCaveReview ? 190 : 65) - ground.transform.position.x) / spacing), 1, resolution - 1);
            var minZ = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.FloorToInt(
                (LagoonveilAnchor.z - (naturalCaveReview ? 100 : 48) - ground.transform.position.z) / spacing), 0, resolution - 2);
            var maxZ = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.CeilToInt(
                (LagoonveilAnchor.z + (naturalCaveReview ? 100 : channelTreatmentReview ? 55 : 20) -
                    ground.transform.position.z) / spacing), 1, resolution - 1);
            // Vertices per row, used to turn a (z, x) sample into a flat vertex index.
            var samples = maxX - minX + 1;
            var vertices = new System.Collections.Generic.List<UnityEngine.Vector3>();
            var triangles = new System.Collections.Generic.List<int>();
            // Vertices go in row-major order with z outer, so sample (z, x) sits at (z - minZ) *
            // samples + (x - minX); the terrain's position is added but not its rotation or scale.
            for (var z = minZ; z <= maxZ; z++)
                for (var x = minX; x <= maxX; x++)
                    vertices.Add(ground.transform.position + new UnityEngine.Vector3(
                        x * spacing, heights[z, x] * data.size.y, z * spacing));
            for (var z = minZ; z < maxZ; z++)
                for (var x = minX; x < maxX; x++)
                {
                    // Cells marked as holes get no triangles, so openings in the native terrain
                    // stay open in the mesh.
                    if (!solid[z, x]) continue;
                    var quad0 = (z - minZ) * samples + (x - minX);
                    var quad1 = quad0 + 1;
                    var quad2 = quad0 + samples;
                    var quad3 = quad2 + 1;
                    // quad0 is the cell corner, quad1 is one step in +x, quad2 one step in +z, and
                    // quad3 the diagonal. The two triangles wind clockwise seen from above, so the
                    // faces point up.
                    triangles.AddRange(new[] { quad0, quad3, quad1, quad0, quad2, quad3 });
                }
            // 32-bit indices allow more than 65535 vertices, which the wide natural cave window
            // can exceed.
            var mesh = new UnityEngine.Mesh { name = "Temporary exact native waterfall clay", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Plain opaque lighting only; no generated texture/albedo substitute.
            var material = new UnityEngine.Material(UnityEngine.Shader.Find("Universal Render Pipeline/Lit"));
            // Uniform mid-grey with zero smoothness gives a matte surface that shows only shape
            // under lighting.
            material.SetColor("_BaseColor", new UnityEngine.Color(0.42f, 0.44f, 0.46f));
            material.SetFloat("_Smoothness", 0f);
            var host = new UnityEngine.GameObject("Temporary opaque native waterfall review");
            host.AddComponent<UnityEngine.MeshFilter>().sharedMesh = mesh;
            host.AddComponent<UnityEngine.MeshRenderer>().sharedMaterial = material;

            // For the natural cave review the oceans are hidden and every native cave mesh is
            // cloned with the same plain opaque material.
            var caveHosts = new System.Collections.Generic.List<UnityEngine.GameObject>();
            // Caves are the hidden renderers that have a MeshFilter and a MeshCollider and use the
            // native cave shader. Each clone copies the world pose, with lossyScale as the scale
            // of a root object, and shares the original mesh but uses the grey material.
            if (naturalCaveReview)
                foreach (var cave in renderers.Where(r =>
                    r.GetComponent<UnityEngine.MeshFilter>() && r.GetComponent<UnityEngine.MeshCollider>() &&
                    r.sharedMaterials.Any(m => m &&
                        m.shader.name == "DradeRa/Lagoonveil/Opaque Native Cave")))
                {
                    var caveHost = new UnityEngine.GameObject("Temporary exact opaque cave clay");
                    caveHost.transform.SetPositionAndRotation(cave.transform.position, cave.transform.rotation);
                    caveHost.transform.localScale = cave.transform.lossyScale;
                    caveHost.AddComponent<UnityEngine.MeshFilter>().sharedMesh =
                        cave.GetComponent<UnityEngine.MeshFilter>().sharedMesh;
                    caveHost.AddComponent<UnityEngine.MeshRenderer>().sharedMaterial = material;
                    caveHosts.Add(caveHost);
                }
            // Water volumes are disabled only for the natural cave review; otherwise the list is
            // empty and the delegate has nothing to restore.
            var waterVolumes = naturalCaveReview
                ? UnityEngine.Object.FindObjectsByType<AbstractOcclusion.WebGpuWater.WaterVolume>(UnityEngine.FindObjectsSortMode.None)
                    .Where(v => v.enabled).ToArray()
                : System.Array.Empty<AbstractOcclusion.WebGpuWater.WaterVolume>();
            foreach (var volume in waterVolumes) volume.enabled = false;
            if (naturalCaveReview)
                UnityEngine.Debug.Log("LAGOON_NATURAL_CAVE_CLAY oceanHidden=true " +
                    " actualNativeHeightSamples=true originalHoleMasks=true actualCaveMeshClones=" +
                    caveHosts.Count + " textures=false transparency=false savedSourceMutation=false");

            UnityEngine.Debug.Log("LAGOON_WATERFALL_CLAY actualNativeHeightSamples=true " +
                "nativeHoleMask=true textures=false transparency=false savedSourceMutation=false");
            // Unity's bool checks skip objects destroyed in the meantime. The terrain returns to
            // its recorded state rather than simply being enabled, and only the host, mesh,
            // material and cave clones made here are destroyed.
            return delegate
            {
                foreach (var volume in waterVolumes)
                    if (volume) volume.enabled = true;
                foreach (var cave in caveHosts) UnityEngine.Object.Destroy(cave);
                // Invariant: a fallible clay preview cannot leave the real scene permanently hidden.
                foreach (var art in renderers) if (art) art.enabled = true;
                if (ground) ground.enabled = wasEnabled;
                UnityEngine.Object.Destroy(host);
                UnityEngine.Object.Destroy(mesh);
                UnityEngine.Object.Destroy(material);
            };
        }

        /// <summary>
        /// Accepts an eye point that is either above all ground and cave surfaces below it, or
        /// between a real cave floor and roof, and in either case has no solid within 0.2 units.
        /// </summary>
        void VerifyNaturalCaveCamera(UnityEngine.Vector3 eye, string name)
        {
            var ground = UnityEngine.Object.FindObjectsByType<UnityEngine.Terrain>(UnityEngine.FindObjectsSortMode.None)
                .Single(t => t.gameObject.scene.name == "Lagoonveil");
            // Cave solids are Lagoonveil MeshColliders with over 10000 vertices whose renderer
            // uses the native cave shader; exactly two must exist.
            var caves = UnityEngine.Object.FindObjectsByType<UnityEngine.MeshCollider>(UnityEngine.FindObjectsSortMode.None)
                .Where(c => c.gameObject.scene.name == "Lagoonveil" && c.sharedMesh && c.sharedMesh.vertexCount > 10000 &&
                    c.GetComponent<UnityEngine.MeshRenderer>() &&
                    c.GetComponent<UnityEngine.MeshRenderer>().sharedMaterials.Any(m => m &&
                        m.shader.name == "DradeRa/Lagoonveil/Opaque Native Cave")).ToArray();
            Require(caves.Length == 2, "natural camera checks both actual cave solids");
            // Backface hits are turned off so rays ignore inward-facing triangles, and the global
            // setting is restored in finally.
            var priorBackfaces = UnityEngine.Physics.queriesHitBackfaces;
            try
            {
                // This measured query asks the actual surfaces whether the exterior is reached
                // and whether a real floor/roof gives an open, clear body path.
                UnityEngine.Physics.queriesHitBackfaces = false;
                // Casts from y 200 down for 400 units, reaching y -200, and keeps the highest hit
                // among the terrain and both caves.
                var downward = new UnityEngine.Ray(
                    new UnityEngine.Vector3(eye.x, 200f, eye.z), UnityEngine.Vector3.down);
                var highestExterior = float.NegativeInfinity;
                if (ground.GetComponent<UnityEngine.TerrainCollider>().Raycast(downward,
                        out var terrainHit, 400f))
                    highestExterior = terrainHit.point.y;
                foreach (var cave in caves)
                    if (cave.Raycast(downward, out var hit, 400f))
                        highestExterior = UnityEngine.Mathf.Max(highestExterior, hit.point.y);
                // The eye counts as outside when the top surface is at least 0.4 below it: eye y
                // 10 with the top at 9.5 gives 9.5 < 9.6, true.
                var exteriorIsBelow = highestExterior < eye.y - 0.4f;
                var floorY = float.NegativeInfinity;
                var roofY = float.PositiveInfinity;
                // Otherwise rays go from the eye down and up against each cave. Only upward-facing
                // hits (normal y > 0.1) count as floor and downward-facing ones (normal y < -0.1)
                // as roof, keeping the highest floor and the lowest roof.
                if (!exteriorIsBelow)
                    foreach (var cave in caves)
                    {
                        if (cave.Raycast(new UnityEngine.Ray(eye, UnityEngine.Vector3.down),
                                out var floor, 200f) && floor.normal.y > 0.1f)
                            floorY = UnityEngine.Mathf.Max(floorY, floor.point.y);
                        if (cave.Raycast(new UnityEngine.Ray(eye, UnityEngine.Vector3.up),
                                out var roof, 200f) && roof.normal.y < -0.1f)
                            roofY = UnityEngine.Mathf.Min(roofY, roof.point.y);
                    }
                // A cave eye needs a finite floor and roof with 0.4 clearance each way; with eye y
                // 5, a floor at 4.5 and a roof at 6 pass.
                Require(exteriorIsBelow || (float.IsFinite(floorY) && float.IsFinite(roofY) &&
                    floorY < eye.y - 0.4f && roofY > eye.y + 0.4f),
                    "natural camera is above actual ground or inside a genuine open cave: " + name);
                // Sphere test covers all layers (~0) and ignores triggers.
                Require(!UnityEngine.Physics.CheckSphere(eye, 0.2f, ~0,
                        UnityEngine.QueryTriggerInteraction.Ignore),
                    "natural camera clears nearby solid surfaces: " + name);
                UnityEngine.Debug.Log($"LAGOON_NATURAL_CAMERA_CLEAR view={name} exterior={exteriorIsBelow} " +
                    $"floor={floorY} roof={roofY} highestGround={highestExterior} eye={eye}");
            }
            finally { UnityEngine.Physics.queriesHitBackfaces = priorBackfaces; }
        }

        /// <summary>
        /// True only in a player build, never the Editor, launched with the presented-frames flag.
        /// </summary>
        bool LagoonPresentedFrames => !UnityEngine.Application.isEditor &&
            System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "-lagoonveilPresentedFrames");

        /// <summary>
        /// Hides enabled canvases, then waits one frame and the end of the next so the capture
        /// holds a fully rendered frame without UI. Only canvases that were enabled at the start
        /// are re-enabled afterwards.
        /// </summary>
        IEnumerator CaptureLagoonPresentedFrame(string path)
        {
            Require(!UnityEngine.Application.isBatchMode, "presented water frames require a visible standalone player without batchmode");
            var canvases = UnityEngine.Object.FindObjectsByType<UnityEngine.Canvas>(UnityEngine.FindObjectsSortMode.None)
                .Where(c => c.enabled).ToArray();
            foreach (var canvas in canvases) canvas.enabled = false;
            UnityEngine.Texture2D frame = null;
            try
            {
                yield return null;
                yield return new UnityEngine.WaitForEndOfFrame();
                frame = UnityEngine.ScreenCapture.CaptureScreenshotAsTexture();
                Require(frame, "presented native framebuffer is available");
                System.IO.File.WriteAllBytes(path, frame.EncodeToPNG());
            }
            finally
            {
                if (frame) UnityEngine.Object.Destroy(frame);
                foreach (var canvas in canvases) if (canvas) canvas.enabled = true;
            }
        }

        /// <summary>
        /// Finds the Lagoonveil ocean, moves the camera through two framing poses, saves three
        /// lighting stills as lagoon-ocean-label.png from the resulting pose, and then checks that
        /// two fishing image files exist.
        /// </summary>
        IEnumerator CaptureLagoonveilOceanViews()
        {
            var camera = UnityEngine.Camera.main;
            var clock = FantasyDayNightController.Active;
            var cameraPosition = camera.transform.position;
            var cameraRotation = camera.transform.rotation;
            var fieldOfView = camera.fieldOfView;
            var originalHour = clock.NormalizedTime * 24f;
            var priorTarget = camera.targetTexture;
            var priorActive = UnityEngine.RenderTexture.active;
            var target = UnityEngine.RenderTexture.GetTemporary(1280, 800, 24,
                UnityEngine.RenderTextureFormat.ARGB32);
            var pixels = new UnityEngine.Texture2D(1280, 800, UnityEngine.TextureFormat.RGB24, false);
            try
            {
                var terrain = UnityEngine.Object.FindObjectsByType<UnityEngine.Terrain>(UnityEngine.FindObjectsSortMode.None)
                    .Single(t => t.gameObject.scene.name == "Lagoonveil");
                // Parts whose bottom lies more than one unit below the terrain origin are left out
                // of the ocean bounds.
                var minimumY = terrain.transform.position.y - 1;
                foreach (var ocean in UnityEngine.Object.FindObjectsByType<UnityEngine.GameObject>(UnityEngine.FindObjectsSortMode.None))
                {
                    // Candidates are GameObjects in the Lagoonveil scene that carry a MeshRenderer
                    // themselves.
                    if (ocean.scene.name != "Lagoonveil" || ocean.GetComponent<UnityEngine.MeshRenderer>() == null) continue;
                    var renderers = ocean.GetComponentsInChildren<UnityEngine.Renderer>();
                    if (renderers.Length == 0) continue;
                    var bounds = renderers[0].bounds;
                    // Bounds begin from the first renderer returned, then take in only renderers
                    // on the object itself whose bottom is not below minimumY.
                    foreach (var part in renderers)
                    {
                        if (part.gameObject != ocean || part.bounds.min.y < minimumY) continue;
                        bounds.Encapsulate(part.bounds);
                    }
                    var minimumX = bounds.min.x;
                    var maximumX = bounds.max.x;
                    var minimumZ = bounds.min.z;
                    var maximumZ = bounds.max.z;
                    // The ocean is already placed when any of its own renderers reaches past ±10
                    // in x or ±11 in z.
                    var already = renderers.Where(r => r.gameObject == ocean)
                        .Any(r => r.bounds.min.x < -10f || r.bounds.max.x > 10f ||
                            r.bounds.min.z < -11f || r.bounds.max.z > 11f);
                    if (already)
                    {
                        // Its combined bounds must cross both limits on every side and stay below
                        // y 16.
                        Require(bounds.min.x < -10f && bounds.max.x > 10f &&
                            bounds.min.z < -11f && bounds.max.z > 11f, "already-enclosed ocean spans cave exit");
                        Require(bounds.max.y < 16f, "already-enclosed ocean excludes the high beach rise");
                        camera.fieldOfView = 60f;
                        // First pose stands 12 units before the near z edge at height 8.5 looking
                        // across the middle; the second stands 14 units past the low x edge
                        // looking at the centre. Each end-of-frame wait lets one frame show the
                        // pose, and break stops after the first match.
                        var center = (minimumX + maximumX) * 0.5f;
                        var middle = (minimumZ + maximumZ) * 0.5f;
                        yield return new UnityEngine.WaitForEndOfFrame();
                        camera.transform.position = new UnityEngine.Vector3(center, 8.5f, minimumZ - 12f);
                        camera.transform.LookAt(new UnityEngine.Vector3(center, 9f, middle + 8f));
                        yield return new UnityEngine.WaitForEndOfFrame();
                        camera.transform.position = new UnityEngine.Vector3(minimumX - 14f, 8.5f, middle);
                        camera.transform.LookAt(new UnityEngine.Vector3(center, 8.5f, middle));
                        yield return new UnityEngine.WaitForEndOfFrame();
                        Debug.Log("LAGOONVEIL_OCEAN_CAMERA spans_cave_exit=True high_beach_separate=True");
                        break;
                    }
                }
                // Stills use the pose the camera holds now: the last framing pose, or the starting
                // pose if no ocean matched.
                var previews = new[]
                {
                    ("day", 12f, -1), ("new-moon", 22f, 0), ("full-moon", 22f, 14)
                };
                foreach (var (label, hour, phase) in previews)
                {
                    clock.SetTimeOfDay(hour);
                    if (phase < 0) clock.ClearLunarDayOverride();
                    else clock.SetLunarDay(phase);
                    for (var frame = 0; frame < 8; frame++) yield return null;
                    camera.targetTexture = target;
                    camera.Render();
                    camera.Render();
                    UnityEngine.RenderTexture.active = target;
                    pixels.ReadPixels(new UnityEngine.Rect(0, 0, 1280, 800), 0, 0);
                    pixels.Apply(false);
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(output, "lagoon-ocean-" + label + ".png"), pixels.EncodeToPNG());
                    camera.targetTexture = priorTarget;
                    UnityEngine.RenderTexture.active = priorActive;
                    UnityEngine.Debug.Log("LAGOONVEIL_OCEAN_CAPTURE_SOURCE runtime=StandalonePlayer actualGameplayCamera=True time=" + label);
                }
                // Each image key must be present, and the first listed path must exist as a file
                // under the Resources folder inside Application.dataPath.
                Require(DradeRa.Fishing.FishingCatch.ImagePaths.TryGetValue("loc_lagoonveil",
                    out var location) && System.IO.File.Exists(System.IO.Path.Combine(
                    UnityEngine.Application.dataPath, "Resources", location[0])),
                    "Lagoonveil Fishing Location barometer image exists");
                Require(DradeRa.Fishing.FishingCatch.ImagePaths.TryGetValue("fish_lagoonveil_peadiver",
                    out var creature) && System.IO.File.Exists(System.IO.Path.Combine(
                    UnityEngine.Application.dataPath, "Resources", creature[0])),
                    "Lagoonveil Fishing Creature barometer image exists");
            }
            finally
            {
                // Same restore sequence as the story capture: targets, lens, pose and clock, then
                // the readback texture and pooled target are released.
                camera.targetTexture = priorTarget;
                UnityEngine.RenderTexture.active = priorActive;
                camera.fieldOfView = fieldOfView;
                camera.transform.SetPositionAndRotation(cameraPosition, cameraRotation);
                clock.ClearLunarDayOverride();
                clock.SetTimeOfDay(originalHour);
                UnityEngine.Object.Destroy(pixels);
                UnityEngine.RenderTexture.ReleaseTemporary(target);
            }
        }
    }
}
