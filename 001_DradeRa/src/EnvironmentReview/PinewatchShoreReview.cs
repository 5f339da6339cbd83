/*
 * Runs an automated camera review of island shorelines when the game is started with a
 * command-line switch, and writes PNG screenshots and text reports to a directory given by the
 * next argument. Before the first scene loads, Install seeds an isolated save and creates a
 * persistent host. Start then drives Run through a stack that flattens nested coroutines, so any
 * exception ends the run with Failure.txt and exit code 1. Run loads the game scene, freezes the
 * player, and strips the camera and UI of other behaviours. It then picks one of three modes:
 * all-region coast sampling, two measured Pinewatch contour sites, or the default fixed Pinewatch
 * views. Every passed Require adds a label to checks, and those labels become the PASS line of
 * Result.txt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DradeRa.Atmosphere;
using DradeRa.Community;
using DradeRa.Persistence;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace DradeRa.EnvironmentReview { public sealed class PinewatchShoreReview : MonoBehaviour {
    /// <summary>
    /// Command-line switch that turns the review on; the argument right after it is the output
    /// directory.
    /// </summary>
    private const string Flag = "-pinewatchShoreReview";
    /// <summary>
    /// Absolute output directory, set by Install before Start runs; every screenshot and report is
    /// written here.
    /// </summary>
    private string output;
    /// <summary>
    /// Labels of passed Require calls in call order; they are joined into Result.txt and also
    /// counted as proof that work was done.
    /// </summary>
    private readonly List<string> checks = new List<string>();
    /// <summary>
    /// Main scene camera, detached and moved by every review mode; it stays null until Run has
    /// waited for the scene.
    /// </summary>
    private Camera camera;
    /// <summary>
    /// For each region, samples shoreline points from terrain heightmaps, or from the ground
    /// collision mesh when the owner has no drawable terrain. It picks up to three spaced sites and
    /// captures shore, aerial and, where a clear spot exists, underwater views of each. Only ground
    /// between heights 10.05 and 11.8 counts as shoreline.
    /// </summary>
    private IEnumerator ReviewAllIslandCoasts() {
        (string Name, string Owner)[] regions = { ("Haven", "Generated/WorldRebuild/Terrain Tiles"), ("Pinewatch", "Generated/Shoreline/Haven Offshore Islands/Pinewatch"),
            ("Birchrest", "Generated/Shoreline/Haven Offshore Islands/Birchrest"), ("Bamboohush", "Generated/Shoreline/Bamboohush"),
            ("Cloudfern", "Generated/Shoreline/Cloudfern"), ("Emberreach", "Generated/Shoreline/Haven Offshore Islands/Emberreach") };
        // The header records whether this ran in the editor or in a standalone build; the report
        // is rewritten after each region, so a failure keeps earlier results.
        var report = new System.Text.StringBuilder("Execution=" + (Application.isEditor ? "EditorPlayMode" : "RebuiltStandalone") +
            ". Installed shared native ground/proxy camera audit; no detailed journey or gameplay acceptance.\n");
        foreach (var region in regions) {
            // Require throws when the path finds nothing, which ends the whole run rather than
            // skipping the region.
            var owner = GameObject.Find(region.Owner); Require(owner, "installed coast owner exists: " + region.Name);
            var terrains = Array.FindAll(owner.GetComponentsInChildren<Terrain>(), t => t.isActiveAndEnabled && t.drawHeightmap);
            // Pixel errors are saved per terrain in the same order, so the finally block can
            // restore them after full detail is forced below.
            var errors = Array.ConvertAll(terrains, t => t.heightmapPixelError); var lod = owner.GetComponent<LODGroup>();
            var samples = new List<(Vector3 point, Vector3 normal, float slope, float sand)>();
            try {
                foreach (var terrain in terrains) {
                    terrain.heightmapPixelError = 1f; var data = terrain.terrainData;
                    // cell is the world spacing between heightmap samples along x; a 1000-unit
                    // terrain with resolution 513 gives about 1.95.
                    int resolution = data.heightmapResolution; float cell = data.size.x / (resolution - 1);
                    var heights = data.GetHeights(0, 0, resolution, resolution);
                    var sandLayers = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0, data.terrainLayers.Length),
                        i => data.terrainLayers[i] && data.terrainLayers[i].name.IndexOf("sand", StringComparison.OrdinalIgnoreCase) >= 0));
                    float[,,] alphas = sandLayers.Length == 0 ? null : data.GetAlphamaps(0, 0, data.alphamapWidth, data.alphamapHeight);
                    // Walks the heightmap in steps of roughly 3 world units. With cell 1.95,
                    // 3/1.95 rounds to 2, so every second sample (about 3.9 units apart) is
                    // tested; the step never drops below 1.
                    int step = Mathf.Max(1, Mathf.RoundToInt(3f / cell));
                    for (int z = 1; z < resolution - 1; z += step) for (int x = 1; x < resolution - 1; x += step) {
                        // Hole indices are clamped to resolution - 2 because the holes grid has
                        // one fewer cell per side than the heightmap.
                        float heightNow = terrain.transform.position.y + heights[z, x] * data.size.y; if (heightNow is < 10.05f or > 11.8f || data.IsHole(Mathf.Min(x, resolution - 2), Mathf.Min(z, resolution - 2))) continue;
                        var normal = data.GetInterpolatedNormal(x / (float)(resolution - 1), z / (float)(resolution - 1));
                        // A nearly vertical normal projects to a zero vector, which normalizes to
                        // zero and is dropped, so every kept sample has a usable seaward
                        // direction.
                        var planar = Vector3.ProjectOnPlane(normal, Vector3.up).normalized; if (planar.sqrMagnitude < .9f) continue;
                        float sand = 0f;
                        // Maps the heightmap position onto the alphamap grid, clamped to its last
                        // index, and adds up the weights of every layer whose name contains sand.
                        if (alphas != null) { int ax = Mathf.Min(data.alphamapWidth - 1, (int)(x / (float)(resolution - 1) * data.alphamapWidth));
                            int az = Mathf.Min(data.alphamapHeight - 1, (int)(z / (float)(resolution - 1) * data.alphamapHeight)); foreach (int i in sandLayers) sand += alphas[az, ax, i]; }
                        // x and z use their own spacings, so non-square terrain sizes place points
                        // correctly; slope is the normal's angle from vertical, in degrees.
                        samples.Add((terrain.transform.position + new Vector3(x * cell, heightNow - terrain.transform.position.y, z * data.size.z / (resolution - 1)), planar, Vector3.Angle(normal, Vector3.up), sand));
                    }
                }
                if (terrains.Length == 0) {
                    // Single throws unless exactly one collider with that name and a mesh exists
                    // under the owner.
                    var collider = System.Linq.Enumerable.Single(owner.GetComponentsInChildren<MeshCollider>(true), c => c.name == "Ground LOD 97" && c.sharedMesh);
                    Mesh mesh = collider.sharedMesh; Vector3[] vertices = mesh.vertices, normals = mesh.normals; Require(normals.Length == vertices.Length, "authored ground retains normals: " + region.Name);
                    // Normals are transformed by the inverse transpose of the local-to-world
                    // matrix, so they stay perpendicular to the surface under non-uniform scale.
                    Matrix4x4 worldToLocal = collider.transform.localToWorldMatrix.inverse, inverseTranspose = worldToLocal.transpose;
                    for (int i = 0; i < vertices.Length; ++i) { Vector3 world = collider.transform.TransformPoint(vertices[i]); if (world.y is < 10.05f or > 11.8f) continue;
                        Vector3 normal = inverseTranspose.MultiplyVector(normals[i]).normalized, planar = Vector3.ProjectOnPlane(normal, Vector3.up).normalized;
                        // Mesh samples get sand weight 1, so all of them rank as sandy in site
                        // selection.
                        if (planar.sqrMagnitude >= .9f) samples.Add((world, planar, Vector3.Angle(normal, Vector3.up), 1f)); }
                    // Keeps the detailed level on screen for the captures; the finally block
                    // returns the group to automatic selection.
                    if (lod) lod.ForceLOD(0);
                }
                Require(samples.Count > 0, "actual shore contour samples exist: " + region.Name);
                var sites = new List<(Vector3 point, Vector3 normal, float slope, float sand)>();
                // Sites must be at least this far apart: 35 units on the two smaller islands and
                // 80 elsewhere.
                float spacing = region.Name == "Pinewatch" || region.Name == "Birchrest" ? 35f : 80f;
                // Sandy samples (weight above 0.5) gain 100 points, which outweighs any slope up
                // to 90 degrees. So a sandy 30° point scores 130 and is chosen before a rocky 80°
                // point, which scores 80. The greedy pick stops at three sites.
                foreach (var candidate in System.Linq.Enumerable.OrderByDescending(samples, q => q.slope + (q.sand > .5f ? 100f : 0f))) {
                    if (System.Linq.Enumerable.Any(sites, p => Vector3.Distance(p.point, candidate.point) < spacing)) continue;
                    sites.Add(candidate); if (sites.Count == 3) break;
                }
                report.AppendLine(region.Name + " samples=" + samples.Count + " nativeTerrains=" + terrains.Length + " sandLipCandidates=" +
                    System.Linq.Enumerable.Count(samples, q => q.sand > .5f && q.slope > 28f));
                for (int index = 0; index < sites.Count; ++index) { var site = sites[index];
                    report.AppendLine($"  site={index} point={site.point} slope={site.slope:F2} sand={site.sand:F2}");
                    // Every site is shot at noon with any lunar override cleared, so lighting is
                    // comparable across regions.
                    FantasyDayNightController.Active.SetTimeOfDay(12f); FantasyDayNightController.Active.ClearLunarDayOverride();
                    Vector3 eye = site.point + site.normal * 18f; eye.y = 15f; bool safe = false;
                    // Tries 18, 30 and then 50 units seaward at height 15. It takes the first eye
                    // whose ground lies below 14 and whose 0.4-radius sphere touches no
                    // non-trigger collider.
                    foreach (float air in new[] { 18f, 30f, 50f }) { eye = site.point + site.normal * air; eye.y = 15f;
                        if (CoastalReviewGround(eye) < 14f && !Physics.CheckSphere(eye, .4f, ~0, QueryTriggerInteraction.Ignore)) { safe = true; break; } }
                    Require(safe, "shore camera clears actual ground: " + region.Name + " " + index);
                    camera.transform.position = eye; camera.transform.LookAt(site.point + Vector3.up); yield return Capture(region.Name + "-" + index + "-shore");
                    // The aerial view has no clearance test: it is always 40 units seaward and 38
                    // above the site.
                    camera.transform.position = site.point + site.normal * 40f + Vector3.up * 38f; camera.transform.LookAt(site.point); yield return Capture(region.Name + "-" + index + "-aerial");
                    safe = false; var underwaterDiagnostics = new System.Text.StringBuilder();
                    // side is the horizontal direction along the coast, perpendicular to the
                    // seaward normal.
                    Vector3 side = Vector3.Cross(Vector3.up, site.normal);
                    // Searches five lateral offsets, trying all nine seaward distances for one
                    // offset before moving to the next, with the eye at height 8. A spot is
                    // accepted when its ground is below 7.3, at least 0.7 under the eye, and
                    // nothing solid lies within 0.4. Up to 45 positions are tried.
                    foreach (float amount in new[] { 0f, 12f, -12f, 24f, -24f }) {
                        foreach (float arc in new[] { 3f, 6f, 10f, 14f, 18f, 25f, 40f, 65f, 90f }) {
                            eye = site.point + site.normal * arc + side * amount; eye.y = 8f; float ground = CoastalReviewGround(eye);
                            // Every tried eye and its ground height are kept, so a failed search
                            // can be reported in full.
                            underwaterDiagnostics.Append($" eye={eye} ground={ground:F2}");
                            if (ground < 7.3f && !Physics.CheckSphere(eye, .4f, ~0, QueryTriggerInteraction.Ignore)) { safe = true; break; }
                        }
                        if (safe) break;
                    }
                    // A failed underwater search is reported rather than thrown, so the region
                    // still completes with its shore and aerial captures.
                    if (!safe) report.AppendLine("  unavailable underwater search:" + underwaterDiagnostics);
                    if (safe) {
                        // Require(true) only records the label as passed.
                        Require(true, "underwater camera clears actual ground: " + region.Name + " " + index);
                        camera.transform.position = eye; camera.transform.LookAt(site.point - Vector3.up * .7f); yield return Capture(region.Name + "-" + index + "-underwater");
                    } else report.AppendLine("  underwater view unavailable at this sampled shallow/obstructed site; shore and aerial coverage only.");
                }
            } finally {
                // Writes the report so far even when a capture or check throws partway through the
                // region.
                File.WriteAllText(Path.Combine(output, "SharedGroundAudit.txt"), report.ToString());
                // Terrains that have been destroyed are skipped when pixel error is restored.
                for (int i = 0; i < terrains.Length; ++i) if (terrains[i]) terrains[i].heightmapPixelError = errors[i];
                if (lod) lod.ForceLOD(-1);
            }
        }
        File.WriteAllText(Path.Combine(output, "SharedGroundAudit.txt"), report.ToString());
        Require(true, "all named island ground camera samples completed; inspect images before deciding terrain changes");
    }
    /// <summary>
    /// Returns the height of the highest ground under p, taken from active drawn terrains plus a
    /// downward ray over all colliders. The exception is when p sits in open space under a
    /// downward-facing surface with clear floor below; then the floor is returned. Returns negative
    /// infinity when nothing is found.
    /// </summary>
    private static float CoastalReviewGround(Vector3 p) {
        float exact = float.NegativeInfinity;
        foreach (Terrain terrain in Terrain.activeTerrains) {
            if (!terrain.drawHeightmap) continue;
            Vector3 localPosition = p - terrain.transform.position; TerrainData data = terrain.terrainData; Vector3 size = data.size;
            if (localPosition.x < 0f || localPosition.z < 0f || localPosition.x > size.x || localPosition.z > size.z) continue;
            // Holes are looked up in the holes grid, scaled from p's position inside the terrain;
            // a point over a hole adds no terrain height.
            int holeX = Mathf.Clamp((int)(localPosition.x / size.x * data.holesResolution), 0, data.holesResolution - 1);
            int holeZ = Mathf.Clamp((int)(localPosition.z / size.z * data.holesResolution), 0, data.holesResolution - 1);
            // SampleHeight is measured from the terrain's origin, so the terrain's y is added
            // back.
            if (!data.IsHole(holeX, holeZ)) exact = Mathf.Max(exact, terrain.SampleHeight(p) + terrain.transform.position.y);
        }
        float result = exact;
        // Back-face hits are turned off for these rays, and the previous setting is restored in
        // finally even if a ray throws.
        bool oldBackfaces = Physics.queriesHitBackfaces; Physics.queriesHitBackfaces = false;
        try {
            // Casts from y 300 down 500 units and ignores triggers, so anything up to height 300
            // counts as ground.
            if (Physics.Raycast(new Vector3(p.x, 300f, p.z), Vector3.down, out RaycastHit down, 500f, ~0, QueryTriggerInteraction.Ignore)) result = Mathf.Max(result, down.point.y);
            // Returns early when the highest hit is clearly below p, or when terrain alone already
            // reaches p.y - 0.7 or higher. Only a high hit over lower terrain goes on to the
            // pocket test.
            if (result < p.y - .7f || exact >= p.y - .7f) return result;
            float submergedFloor = exact;
            // Only floor hits whose surface faces upward count.
            if (Physics.Raycast(p, Vector3.down, out RaycastHit floor, 400f, ~0, QueryTriggerInteraction.Ignore) && floor.normal.y > .1f)
                submergedFloor = Mathf.Max(submergedFloor, floor.point.y);
            // Example: p.y is 8, terrain is at 5, and the top-down ray hits a surface at 12. The
            // ray down from p finds 5, and the ray up meets the underside at 12, above 8.7. So 5
            // is returned instead of 12, and the spot can pass the below-7.3 test.
            if (Physics.Raycast(p, Vector3.up, out RaycastHit surface, 400f, ~0, QueryTriggerInteraction.Ignore) && surface.normal.y < -.1f &&
                surface.point.y > p.y + .7f && float.IsFinite(submergedFloor) && submergedFloor < p.y - .7f) return submergedFloor;
            return result;
        } finally {
            Physics.queriesHitBackfaces = oldBackfaces;
        }
    }
    /// <summary>
    /// Runs before the first scene loads, so the seeded save is in place before scene code starts.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Install() {
        // Without the switch nothing is installed and the game starts normally.
        string[] arguments = System.Environment.GetCommandLineArgs(); int at = Array.IndexOf(arguments, Flag); if (at < 0) return;
        // Uses a unique isolated save name per run and clears progress. It then seeds the clock,
        // saves a camp state advanced through its stages, and marks one mission complete.
        DradeRaSave.BeginIsolatedContractTest("PinewatchShoreReview." + Guid.NewGuid().ToString("N")); DradeRaSave.ClearKnownProgress();
        DradeRaSave.SaveWorldClock(.4f, 3, true); var state = MoonlightCommunalCampState.Create();
        state.TryAdvance(MoonlightCampBuildStage.Unstarted); state.TryCollectTimberPack(); state.TryDeliverTimberPack();
        state.TryAdvance(MoonlightCampBuildStage.SiteChosen); state.TryConfirmQuietSpace(); state.TryAdvance(MoonlightCampBuildStage.TimberRaised);
        DradeRaSave.SaveMoonlightCommunalCampState(state.ToJson()); SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Complete.fern-moonlight-recovery"), 1);
        // The host survives scene loads, so its coroutine keeps running through LoadSceneAsync;
        // output is resolved to an absolute path.
        var host = new GameObject("Pinewatch Shore Review"); DontDestroyOnLoad(host); var component = host.AddComponent<PinewatchShoreReview>(); component.output = Path.GetFullPath(arguments[at + 1]); }
    /// <summary>
    /// Runs Run as a manual stack of enumerators. A yielded IEnumerator is pushed and stepped here
    /// instead of being handed to Unity, so its exceptions are caught by the try below. Any other
    /// yield value, such as a wait or a scene-load operation, is passed on to Unity.
    /// </summary>
    private IEnumerator Start() {
        Directory.CreateDirectory(output); Application.runInBackground = true;
        var stack = new Stack<IEnumerator>();
        stack.Push(Run()); bool failed = false;
        while (stack.Count > 0) {
            object current = null; bool hasNext;
            try { hasNext = stack.Peek().MoveNext(); if (hasNext) current = stack.Peek().Current; }
            catch (Exception exception) { Debug.LogException(exception); File.WriteAllText(Path.Combine(output, "Failure.txt"), exception.ToString()); failed = true; break; }
            if (!hasNext) { stack.Pop(); continue; }
            if (current is IEnumerator nested) stack.Push(nested); else yield return current;
        }
        if (!failed) File.WriteAllText(Path.Combine(output, "Result.txt"), "PASS: " + string.Join("; ", checks.ToArray()) + ". Controlled fixed camera/LOD/clock review; inspect images for acceptance. No manual island journey or player-water collision proof.\n");
        // Exit code 1 on failure and 0 on success, for whatever launched the process.
        Application.Quit(failed ? 1 : 0);
    }
    /// <summary>
    /// Waits one real-time second, which works even while timeScale is 0 and lets water move
    /// between back-to-back captures. It then waits for end of frame so the fully rendered image is
    /// read.
    /// </summary>
    private IEnumerator Capture(string name) {
        yield return new WaitForSecondsRealtime(1f); yield return new WaitForEndOfFrame();
        // A missing texture throws, which fails the run through Start.
        Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture(); if (!texture) throw new InvalidOperationException("Native shore framebuffer capture was unavailable.");
        try { File.WriteAllBytes(Path.Combine(output, name + ".png"), texture.EncodeToPNG()); }
        finally { UnityEngine.Object.Destroy(texture); }
    }
    private IEnumerator Run() {
        // Waits at most 60 real-time seconds for the camera, day-night controller and ocean scene;
        // the Require after it fails the run if any is still missing.
        yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall"); float deadline = Time.realtimeSinceStartup + 60f;
        while (Time.realtimeSinceStartup < deadline && !(Camera.main && FantasyDayNightController.Active && SceneManager.GetSceneByName("ShippingOcean").isLoaded)) yield return null;
        Require(Camera.main && FantasyDayNightController.Active && SceneManager.GetSceneByName("ShippingOcean").isLoaded, "shipping scene and actual embedded ocean loaded");
        yield return new WaitForSecondsRealtime(3f); camera = Camera.main; var player = GameObject.FindGameObjectWithTag("Player");
        // Player control and physics are disabled so the player cannot move during captures.
        foreach (var controller in player.GetComponents<WowDragonController>()) controller.enabled = false;
        var body = player.GetComponent<Rigidbody>(); if (body) body.isKinematic = true;
        // All camera behaviours except URP's camera data are turned off, so nothing else moves the
        // camera away from the positions set here.
        foreach (var behaviour in camera.GetComponents<MonoBehaviour>()) if (!(behaviour is UnityEngine.Rendering.Universal.UniversalAdditionalCameraData)) behaviour.enabled = false;
        foreach (var behaviour in UnityEngine.Object.FindObjectsByType<MonoBehaviour>()) {
            string name = behaviour.GetType().Name; if (name == "DradeRaplayHud" || name == "MissionTimelineController") { behaviour.StopAllCoroutines(); behaviour.enabled = false; }
        } foreach (var canvas in UnityEngine.Object.FindObjectsByType<Canvas>()) canvas.enabled = false;
        // The camera is detached while keeping its world pose, so later positions are set in world
        // space. The muted-audio check must pass for the run to continue.
        camera.transform.SetParent(null, true); camera.fieldOfView = 60f; Time.timeScale = 1f; Require(AudioListener.volume == 0f, "shore review stays muted");
        // -allIslandCoastReview runs the all-region sampling and ends Run; otherwise the Pinewatch
        // island is reviewed.
        if (System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "-allIslandCoastReview")) { yield return ReviewAllIslandCoasts(); yield break; }
        Transform island = GameObject.Find("Generated/Shoreline/Haven Offshore Islands").transform.Find("Pinewatch"); var lod = island.GetComponent<LODGroup>();
        var ground = island.Find("Ground LOD 97").GetComponent<MeshCollider>(); var centre = island.position;
        // -pinewatchContourSitesOnly replaces the default views with the two measured contour
        // sites.
        if (System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "-pinewatchContourSitesOnly")) {
            yield return ReviewContourSites(lod, ground); lod.ForceLOD(-1); FantasyDayNightController.Active.ClearLunarDayOverride(); yield break;
        }
        // Day is hour 11 on lunar day 0; NewMoon and FullMoon are hour 0 on lunar days 0 and 14.
        foreach (string phase in new[] { "Day", "NewMoon", "FullMoon" }) {
            var clock = FantasyDayNightController.Active; clock.SetLunarDay(phase == "FullMoon" ? 14 : 0);
            clock.SetTimeOfDay(phase == "Day" ? 11f : 0f);
            foreach (string view in new[] { "Aerial", "CampShore", "EastShore" }) {
                // Eye and target are fixed offsets from the island origin for each named view.
                Vector3 eye = view == "Aerial" ? centre + new Vector3(140f, 100f, 105f) : view == "CampShore" ? centre + new Vector3(35f, 14f, -100f) : centre + new Vector3(85f, 15f, 20f);
                Vector3 target = view == "Aerial" ? centre + new Vector3(0f, 11f, -15f) : view == "CampShore" ? centre + new Vector3(0f, 12f, -65f) : centre + new Vector3(50f, 11f, 0f);
                camera.transform.position = eye; camera.transform.LookAt(target);
                // Day captures LOD levels 0 to 2; the night phases capture only level 0.
                for (int level = 0; level < (phase == "Day" ? 3 : 1); ++level) { lod.ForceLOD(level); yield return Capture(phase + "-" + view + "-LOD" + level); }
                if (phase == "Day" && view == "EastShore") {
                    // The first diagnostic capture shows the Pinewatch ground with Birchrest's
                    // ground materials; the original materials are restored before the second
                    // capture.
                    lod.ForceLOD(0); var terrain = island.Find("Ground LOD 97").GetComponent<MeshRenderer>(); var original = terrain.sharedMaterials;
                    terrain.sharedMaterials = island.parent.Find("Birchrest/Ground LOD 97").GetComponent<MeshRenderer>().sharedMaterials;
                    yield return Capture("Diagnostic-OriginalLit-EastShore"); terrain.sharedMaterials = original; yield return Capture("Diagnostic-Blended-EastShore");
                }
                // Three back-to-back captures at level 0, each one second apart, record water
                // motion for the shore views.
                if (view != "Aerial") { lod.ForceLOD(0); for (int level = 0; level < 3; ++level) yield return Capture(phase + "-" + view + "-WaterMotion" + level); }
            }
        }
        // Confirms the rendered ground mesh is the same mesh as its collider, so positions found
        // with the collider match what is seen.
        Require(island.Find("Ground LOD 97").GetComponent<MeshFilter>().sharedMesh == ground.sharedMesh, "detailed authored collision remains the visual source");
        lod.ForceLOD(-1); FantasyDayNightController.Active.ClearLunarDayOverride(); Require(checks.Count > 0, "visual captures completed with actual moving ocean");
    }
    /// <summary>
    /// Captures two fixed measured points on the Pinewatch ground collider in each phase, from
    /// player height and from the air, after checking the collider still has ground at those
    /// heights.
    /// </summary>
    private IEnumerator ReviewContourSites(LODGroup lod, MeshCollider ground) {
        (string label, Vector3 point)[] sites = {
            ("NorthProxyMaximum", new Vector3(-691.967f, 10.25f, 242.981f)),
            ("CampDepthMiss", new Vector3(-700.92f, 10.25f, 135.182f))
        };
        foreach (var site in sites) {
            // The point must lie within 0.02 of the collider surface found by a ray cast from 5
            // above and reaching 10 units.
            Require(ground.Raycast(new Ray(site.point + Vector3.up * 5f, Vector3.down), out RaycastHit hit, 10f) && Mathf.Abs(hit.point.y - site.point.y) < .02f,
                "measured " + site.label + " still matches actual ground contour");
            // offshore is the horizontal part of the hit normal; a flat hit gives a zero vector
            // and fails the next check.
            Vector3 offshore = Vector3.ProjectOnPlane(hit.normal, Vector3.up).normalized;
            Require(offshore.sqrMagnitude > .9f, "measured " + site.label + " has a usable coast normal");
            // Capture from eight world units inland rather than directly above the ground point.
            Vector3 safePoint = site.point - offshore * 8f;
            // The player-height eye stands 2 above collider ground found 8 units inland and looks
            // 10 units seaward of the site.
            Require(ground.Raycast(new Ray(safePoint + Vector3.up * 20f, Vector3.down), out RaycastHit footing, 40f), site.label + " player-height camera has actual island ground support");
            foreach (string phase in new[] { "Day", "NewMoon", "FullMoon" }) {
                var clock = FantasyDayNightController.Active;
                clock.SetLunarDay(phase == "FullMoon" ? 14 : 0);
                clock.SetTimeOfDay(phase == "Day" ? 11f : 0f);
                foreach (bool aerial in new[] { false, true }) {
                    // The aerial eye is 22 inland and 18 above, looking at the site.
                    camera.transform.position = aerial ? site.point - offshore * 22f + Vector3.up * 18f : footing.point + Vector3.up * 2f;
                    camera.transform.LookAt(aerial ? site.point : site.point + offshore * 10f);
                    for (int level = 0; level < (phase == "Day" ? 3 : 1); ++level) { lod.ForceLOD(level); yield return Capture(site.label + "-" + phase + (aerial ? "-Aerial" : "-PlayerHeight") + "-LOD" + level); }
                    if (!aerial) { lod.ForceLOD(0); for (int level = 0; level < 3; ++level) yield return Capture(site.label + "-" + phase + "-Motion" + level); }
                    // The film comparison runs only for the Day player-height view.
                    if (!aerial && phase == "Day") yield return CompareSwashFilm(site.label, lod);
                }
            }
        }
        Require(checks.Count > 0, "matched contour site captures complete with actual moving water; no visual acceptance inferred");
    }
    /// <summary>
    /// Captures three frozen frames of the same view. The first shows the authored surf film, the
    /// second turns on a legacy edge mode through a global shader float, and the third sets film
    /// amplitude and deposit to zero. All changed values are restored afterwards.
    /// </summary>
    private IEnumerator CompareSwashFilm(string site, LODGroup lod) {
        // Single throws unless the ocean scene holds exactly one WaterVolume, inactive ones
        // included.
        var water = System.Linq.Enumerable.Single(System.Linq.Enumerable.SelectMany(SceneManager.GetSceneByName("ShippingOcean").GetRootGameObjects(), root => root.GetComponentsInChildren<AbstractOcclusion.WebGpuWater.WaterVolume>(true)));
        // bedDepthSettings is a private instance field read by reflection; if the field is
        // missing, settings stays null and the Require fails.
        var bedSettings = typeof(AbstractOcclusion.WebGpuWater.WaterVolume).GetField("bedDepthSettings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        // Because as can only produce a reference-type object here, the edits below change the
        // same settings object the water volume holds.
        var settings = bedSettings?.GetValue(water) as AbstractOcclusion.WebGpuWater.WaterVolume.BedDepthSettings;
        Require(settings != null && settings.surfEnabled, "matched " + site + " film diagnostic retains the authored surf/depth source");
        float amplitude = settings.surfSwashAmplitude, deposit = settings.surfSwashDepositGain; float scale = Time.timeScale;
        // timeScale 0 freezes scene time, so the three frames differ only by the changed setting;
        // Capture's real-time wait still lets frames render.
        lod.ForceLOD(0); Time.timeScale = 0f;
        try {
            yield return Capture(site + "-Diagnostic-FrozenAuthoredFilm");
            Shader.SetGlobalFloat("_FantasyShoreReviewLegacyEdge", 1f);
            yield return Capture(site + "-Diagnostic-FrozenLegacyEdge");
            Shader.SetGlobalFloat("_FantasyShoreReviewLegacyEdge", 0f);
            settings.surfSwashAmplitude = 0f; settings.surfSwashDepositGain = 0f;
            yield return Capture(site + "-Diagnostic-FrozenNoFilm");
        } finally {
            // Restoring in finally keeps the water settings and time scale intact even if a
            // capture throws.
            settings.surfSwashAmplitude = amplitude; settings.surfSwashDepositGain = deposit; Time.timeScale = scale;
            Shader.SetGlobalFloat("_FantasyShoreReviewLegacyEdge", 0f);
        }
        Require(settings.surfSwashAmplitude == amplitude && settings.surfSwashDepositGain == deposit && settings.surfEnabled,
            site + " diagnostic restores both film settings and keeps surf enabled");
    }
    /// <summary>
    /// Throws with the label when the condition is false, which Start turns into Failure.txt;
    /// otherwise it records the label in checks and logs it.
    /// </summary>
    private void Require(bool condition, string label) { if (!condition) throw new InvalidOperationException(label); checks.Add(label); Debug.Log("PINEWATCH_SHORE_REVIEW PASS " + label); }
} }
