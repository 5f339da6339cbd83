/*
 * Runs a scripted visual and behavioural check of the Cloudfern island as a coroutine. It loads
 * the island scene if needed and waits for the camera, clock and ocean. It then takes the player
 * and camera off their normal control and confirms the installed island data. Next it captures a
 * list of fixed camera views at set times of day, checks moving foam, wildlife motion and normal
 * camera play, and ends by driving the streamer through unload and reload. The player, camera
 * controls, clock and captured files are shared across all stages, so the stages must run in this
 * order.
 */
using AbstractOcclusion.WebGpuWater;
using DradeRa.Atmosphere;
using DradeRa.Environments;
using DradeRa.Missions;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        IEnumerator RunCloudfernViews()
        {
            Scene island = SceneManager.GetActiveScene();
            // Only loads the island when another scene is active; reruns inside the island scene
            // skip the load.
            if (island.name != "CartoonDargonVerySmall")
            {
                yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            }

            // Real time is used for the 45 second limit so a paused or scaled Time.timeScale
            // cannot stall or stretch the wait.
            float sceneWait = Time.realtimeSinceStartup + 45f;
            while ((Camera.main == null || FantasyDayNightController.Active == null ||
                !SceneManager.GetSceneByName("ShippingOcean").isLoaded) &&
                Time.realtimeSinceStartup < sceneWait)
            {
                yield return null;
            }

            // Checks the same three conditions again after the wait, so a timeout reaches Require
            // as a false condition rather than falling through silently.
            Require(Camera.main != null && FantasyDayNightController.Active != null &&
                SceneManager.GetSceneByName("ShippingOcean").isLoaded,
                "installed views load authoritative gameplay, clock and ocean");

            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            var controller = player.GetComponent<WowDragonController>();
            var body = player.GetComponent<Rigidbody>();
            // Turning off the controller and making the body kinematic lets Move and the view loop
            // place the player without physics or input pulling it away.
            controller.enabled = false;
            body.isKinematic = true;

            Camera camera = Camera.main;
            // Keeps the starting field of view, which the normal-camera stage puts back before
            // each of its captures.
            float cameraField = camera.fieldOfView;
            // Collects only the orbit, follow and zoom behaviours, so these exact instances can be
            // turned off now and turned back on and off again in the normal-camera stage.
            MonoBehaviour[] cameraControls = camera.GetComponents<MonoBehaviour>().Where(behaviour =>
                behaviour is DradeRa.Presentation.RetroCameraOrbit ||
                behaviour is DradeRa.Presentation.RetroCameraFollow ||
                behaviour is DradeRa.Presentation.PlayerCameraZoom).ToArray();
            foreach (MonoBehaviour control in cameraControls) control.enabled = false;

            MissionTimelineController panel = UnityEngine.Object.FindAnyObjectByType<MissionTimelineController>();
            // Calls Hide on the mission panel through reflection so it does not cover the
            // captures; the call is skipped when no panel exists.
            if (panel != null)
            {
                typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(panel, null);
            }
            Time.timeScale = 1f;

            FantasyDayNightController clock = FantasyDayNightController.Active;
            clock.SetTimeOfDay(12f);
            var streamer = GameObject.Find("Generated/Shoreline/Cloudfern")
                .GetComponent<IslandSceneStreamer>();
            Vector3 cloudfernOrigin = streamer.transform.position;
            // Reads the landingPoint field of the active expedition by reflection and unboxes it
            // to a Vector3; it is the arrival pose and also the probe position used later.
            var landingPoint = (Vector3)typeof(CloudfernExpedition)
                .GetField("landingPoint", Private).GetValue(CloudfernExpedition.Active);
            // Whether the loaded island publishes its fine water-depth tile at the landing.
            bool VerifyCloudfernFlow()
            {
                float depth = 0f, height = 0f;
                // The sampled depth and height are thrown away; only whether a tile answers at the
                // landing is returned.
                return WaterLocalDepthPatch.TrySample(landingPoint.x, landingPoint.z, ref depth, ref height);
            }
            // The 0.04 lift places the player just above the landing point rather than at it.
            Move(player, landingPoint + Vector3.up * .04f);
            camera.transform.position = landingPoint + new Vector3(0f, 5f, -10f);
            camera.transform.LookAt(landingPoint);
            // Placing the player and camera at the landing must come first, because the streamer
            // loads detail only when something is near.
            yield return WaitStream(() => streamer.DetailLoaded,
                "actual arrival loads installed V46 detail");

            // Single means the check expects exactly one root in the Cloudfern scene to hold a
            // Terrain.
            GameObject cloudfern = SceneManager.GetSceneByName("Cloudfern").GetRootGameObjects()
                .Single(root => root.GetComponentInChildren<Terrain>() != null);
            Terrain terrain = cloudfern.GetComponentInChildren<Terrain>();
            // The presence of any generated object named with Board picks the layout, and that
            // choice controls the resolution rule, the view list, the cliff checks and the
            // downstream flow proof.
            bool board = cloudfern.GetComponentsInChildren<GeneratedEnvironmentObject>()
                .Any(source => source.name.Contains("Board"));
            // Board layouts must keep a 2049 heightmap; other layouts must show an Installed
            // source object and keep a 513 heightmap.
            Require(board
                ? terrain.terrainData.heightmapResolution == 2049
                : cloudfern.GetComponentsInChildren<GeneratedEnvironmentObject>()
                    .Any(source => source.name.Contains("Installed")) &&
                  terrain.terrainData.heightmapResolution == 513,
                "installed source provenance and native resolution retained");
            // Lights are counted with inactive ones included, so disabled lamps still count toward
            // the four.
            Require(cloudfern.GetComponentsInChildren<WaterLocalDepthPatch>().Length == 1 &&
                cloudfern.GetComponentsInChildren<Light>(true).Length == 4 &&
                UnityEngine.Object.FindObjectsByType<FantasyDayNightController>().Length == 1,
                "installed island retains one fine owner, four practicals and the single clock");
            var lizard = cloudfern.GetComponentInChildren<IslandLizardHabitat>();
            Require(lizard && lizard.GetComponentInChildren<Animator>().isInitialized,
                "retained native chameleon initializes");
            // Records the lizard's position before any time passes; the wildlife stage measures
            // movement against it.
            Vector3 start = lizard.transform.position;
            var rest = Resources.Load<CloudfernRestSites>("CloudfernRestSites");
            var perch = Resources.Load<CloudfernPerchSites>("CloudfernPerchSites");
            // The distant exterior must reference the same TerrainData object, not just an equal
            // size, so proxy and detail cannot drift apart.
            Terrain distant = streamer.transform.Find("Distant Exterior").GetComponentInChildren<Terrain>();
            Require(Vector3.Distance(distant.terrainData.size, terrain.terrainData.size) < .001f &&
                distant.terrainData == terrain.terrainData,
                "proxy and detail share the same actual field");

            Vector3 islandOrigin = new Vector3(794f, -9.75f, 94f);
            Quaternion archTurn = Quaternion.Euler(0f, 25f, 0f);
            Vector3 archCentre = new Vector3(425f, 20f, 230f);
            // Each view holds a name, camera position, look target, time of day in hours and a
            // lunar day, where -1 means no lunar override.
            List<(string, Vector3, Vector3, float, int)> views =
                new (string, Vector3, Vector3, float, int)[] {
                    ("day-aerial", islandOrigin + new Vector3(500f, 235f, -135f),
                        islandOrigin + new Vector3(256f, 49f, 255f), 12f, -1),
                    ("day-crossing", islandOrigin + new Vector3(230.5f, 82f, 155f),
                        islandOrigin + new Vector3(230.5f, 43f, 214f), 12f, -1),
                    ("day-arch-shore", islandOrigin + archCentre +
                        archTurn * new Vector3(-10f, 55f, 95f),
                        islandOrigin + archCentre +
                        archTurn * new Vector3(-25f, 5f, -3f), 12f, -1),
                    ("day-lagoon", islandOrigin + new Vector3(262f, 42f, 29f),
                        islandOrigin + new Vector3(220f, 22f, 107f), 12f, -1),
                    ("new-moon-rest", rest.Rest + new Vector3(2f, 4f, -8f), rest.Rest + Vector3.up, 0f, 0),
                    ("full-moon-rest", rest.Rest + new Vector3(2f, 4f, -8f), rest.Rest + Vector3.up, 0f, 14),
                    ("day-perch", Resources.Load<CloudfernGlideSites>("CloudfernGlideSites").Finish + Vector3.up * 3f,
                        perch.WorkPoint + Vector3.up * .5f, 12f, -1),
                    ("day-arch-bed", islandOrigin + archCentre +
                        archTurn * new Vector3(0f, -8f, 45f),
                        islandOrigin + new Vector3(450f, 2f, 220f), 12f, -1),
                }.ToList();
            if (board)
            {
                // For board layouts the whole list is replaced with world coordinates that do not
                // depend on islandOrigin; only the rest and perch views are kept in the same form.
                views = new[] {
                    ("day-aerial", new Vector3(1350f, 255f, 40f), new Vector3(1050f, 35f, 350f), 12f, -1),
                    ("day-crossing", new Vector3(1020f, 55f, 340f), new Vector3(1020f, 40f, 367f), 12f, -1),
                    ("day-inner-lagoon", new Vector3(1124f, 30f, 275f), new Vector3(1087f, 15f, 288f), 12f, -1),
                    ("day-left-channel", new Vector3(1063f, 14.3f, 273f), new Vector3(1053f, 12f, 274f), 12f, -1),
                    ("day-pond-bank", new Vector3(1039f, 55f, 427f), new Vector3(1026f, 54f, 442f), 12f, -1),
                    ("day-left-channel-aerial", new Vector3(1065f, 85f, 260f), new Vector3(1080f, 12f, 275f), 12f, -1),
                    ("day-upper-lake", new Vector3(1055f, 71f, 418f), new Vector3(1026f, 53.3f, 444f), 12f, -1),
                    ("day-upper-fall-lip", new Vector3(1006f, 43f, 386f), new Vector3(1008f, 43f, 403f), 12f, -1),
                    ("day-middle-fall-lip", new Vector3(1085f, 50f, 329f), new Vector3(1068f, 30f, 347f), 12f, -1),
                    ("day-log-confluence", new Vector3(1023f, 48f, 382f), new Vector3(1016.35f, 36.57f, 372.25f), 12f, -1),
                    ("day-arch-shore", new Vector3(1273f, 22f, 327f), new Vector3(1254f, 21f, 285f), 12f, -1),
                    ("day-rocky-bed", new Vector3(847f, 9.15f, 377f), new Vector3(854f, 9.9f, 377f), 12f, -1),
                    ("new-moon-rest", rest.Rest + new Vector3(2f, 4f, -8f), rest.Rest + Vector3.up, 0f, 0),
                    ("full-moon-rest", rest.Rest + new Vector3(2f, 4f, -8f), rest.Rest + Vector3.up, 0f, 14),
                    ("day-perch", Resources.Load<CloudfernGlideSites>("CloudfernGlideSites").Finish + Vector3.up * 3f,
                        perch.WorkPoint + Vector3.up * .5f, 12f, -1),
                }.ToList();
                Require(!cloudfern.GetComponentsInChildren<MeshRenderer>(true)
                    .Any(renderer => renderer.name.Contains("Relief")),
                    "native cliffs retain opaque terrain rather than legacy relief curtains");
            }
            else
            {
                // Single expects exactly one mesh filter whose name contains Cliff.
                MeshFilter cliffs = cloudfern.GetComponentsInChildren<MeshFilter>()
                    .Single(filter => filter.name.Contains("Cliff"));
                Vector3[] vertices = cliffs.sharedMesh.vertices;
                Color[] colours = cliffs.sharedMesh.colors;
                Vector3[] normals = cliffs.sharedMesh.normals;
                foreach (var site in new[] {
                    ("ravine", new Vector3(1050f, 65f, 395f)),
                    ("upper-valley", new Vector3(1060f, 75f, 420f)),
                })
                {
                    // Only vertices with nonzero colour alpha count, and the nearest one in world
                    // space to each site becomes the view target.
                    int nearest = Enumerable.Range(0, vertices.Length)
                        .Where(index => colours[index].a > 0f)
                        .OrderBy(index => Vector3.Distance(
                            cliffs.transform.TransformPoint(vertices[index]), site.Item2))
                        .First();
                    Vector3 point = cliffs.transform.TransformPoint(vertices[nearest]);
                    Vector3 normal = cliffs.transform.TransformDirection(normals[nearest]).normalized;
                    // The camera sits 10 units out along the vertex normal and 2 units up, looking
                    // back at the vertex, so it faces the cliff surface.
                    views.Add(("cliff-margin-" + site.Item1,
                        point + normal * 10f + Vector3.up * 2f, point, 12f, -1));
                    Debug.Log(string.Format(
                        "CLOUDFERN_CLIFF_VIEW site={0} point={1:F3} coverage={2} normal={3:F3}",
                        site.Item1, point, colours[nearest].a, normal));
                }
                views.Add(("cliff-arch-path", islandOrigin + archCentre +
                    archTurn * new Vector3(-30f, 18f, 65f),
                    islandOrigin + archCentre +
                    archTurn * new Vector3(-30f, 8f, 0f), 12f, -1));
                // In this layout the cliff mesh is used only to place views; it must stay hidden
                // and have no collision.
                Require(!cliffs.GetComponent<Renderer>().enabled && !cliffs.GetComponent<Collider>().enabled,
                    "unsupported terrain-wide cliff sheet neither renders nor collides");
            }

            // The four bank views are added only for board layouts and only when the command line
            // asks for them.
            if (board && System.Environment.GetCommandLineArgs().Contains("-cloudfernBankFitViews"))
            {
                views.Add(("bank-log-ground", new Vector3(1027f, 46f, 359f), new Vector3(1019f, 35f, 372f), 12f, -1));
                views.Add(("bank-east-tributary", new Vector3(1146f, 50f, 432f), new Vector3(1129f, 35f, 434f), 12f, -1));
                views.Add(("bank-lower-junction", new Vector3(1095f, 30f, 327f), new Vector3(1081f, 20f, 335f), 12f, -1));
                views.Add(("bank-upper-outlet", new Vector3(1041f, 64f, 427f), new Vector3(1028f, 53f, 436f), 12f, -1));
            }

            foreach (var view in views)
            {
                // Time of day is set before each capture so lights and sky match that view.
                clock.SetTimeOfDay(view.Item4);
                if (view.Item5 < 0) clock.ClearLunarDayOverride();
                else clock.SetLunarDay(view.Item5);
                // For the moon views with lunar days 0 and 14, the player is first moved to the
                // rest site.
                if (view.Item5 >= 0) Move(player, rest.Rest + Vector3.up * .04f);
                camera.transform.position = view.Item2;
                camera.transform.LookAt(view.Item3);
                camera.fieldOfView = 52f;
                // Every view uses the same 52 degree field of view, so captures of the same name
                // stay comparable.
                yield return CaptureCloudfernInstalledFrame(camera, view.Item1);

                // The confluence view gets a second capture after time has run, to show that the
                // water surface animates.
                if (board && view.Item1 == "day-log-confluence")
                {
                    float gameStart = Time.time;
                    // Waits 1.5 real seconds, hiding any modal panel and forcing time scale back
                    // to 1 each frame, so game time keeps running during the wait.
                    float realStart = Time.realtimeSinceStartup + 1.5f;
                    while (Time.realtimeSinceStartup < realStart)
                    {
                        if (MissionTimelineController.IsModalOpen)
                            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(panel, null);
                        Time.timeScale = 1f;
                        yield return null;
                    }

                    // Game time must have moved by more than 1 second, otherwise the two frames
                    // could match only because time was frozen.
                    Require(Time.time - gameStart > 1f,
                        "confluence review advances real shader time");
                    yield return CaptureCloudfernInstalledFrame(
                        camera, "day-log-confluence-moving-foam");
                    // Reads back the two captures from output by file name, choosing the prefix by
                    // whether it runs in the editor.
                    string prefix = Application.isEditor
                        ? "Cloudfern-rest-installed-"
                        : "Cloudfern-installed-";
                    // The 2 by 2 textures are placeholders; LoadImage resizes them to the decoded
                    // image.
                    var first = new Texture2D(2, 2);
                    var second = new Texture2D(2, 2);
                    try
                    {
                        first.LoadImage(File.ReadAllBytes(Path.Combine(
                            output, prefix + "day-log-confluence.png")));
                        second.LoadImage(File.ReadAllBytes(Path.Combine(
                            output, prefix + "day-log-confluence-moving-foam.png")));
                        var a = first.GetPixels32();
                        var b = second.GetPixels32();
                        double delta = 0d;
                        int pixels = 0;
                        // Compares only a central square with a half-width of at least 12 pixels;
                        // a 1920 by 1080 frame gives min 1080 divided by 20, which is 54, so 108
                        // by 108 equals 11664 pixels.
                        int radius = Mathf.Max(12, Mathf.Min(
                            first.width, first.height) / 20);
                        for (int y = first.height / 2 - radius;
                            y < first.height / 2 + radius; y++)
                        for (int x = first.width / 2 - radius;
                            x < first.width / 2 + radius; x++)
                        {
                            int i = y * first.width + x;
                            delta += Mathf.Abs(a[i].r - b[i].r) +
                                Mathf.Abs(a[i].g - b[i].g) +
                                Mathf.Abs(a[i].b - b[i].b);
                            pixels++;
                        }

                        // Dividing by pixels times 765, which is 3 channels times 255, gives a
                        // mean change from 0 to 1; the 0.003 threshold equals about 2.3 summed
                        // channel levels per pixel.
                        delta /= pixels * 765d;
                        Require(delta > .003d, $"rendered confluence foam changes within " +
                            $"the fixed central water view: {delta:F5}");
                    }
                    finally
                    {
                        // The finally block releases both textures even when reading, decoding or
                        // the check fails.
                        Destroy(first);
                        Destroy(second);
                    }
                }

                // Every light must be on exactly when the hour is before 6 or after 18, so a
                // midnight view with hour 0 needs all four lit and a noon view needs all four
                // dark.
                Require(cloudfern.GetComponentsInChildren<Light>(true).All(light =>
                    light.enabled == (view.Item4 is < 6f or > 18f)),
                    $"installed practicals follow the actual clock for {view.Item1}");
            }

            if (board)
            {
                // The downstream flow proof runs only for board layouts, once all views have been
                // captured.
                yield return RunCloudfernDownstreamFlowProof(cloudfern);
            }

            // The lizard gets up to 30 seconds of game time, capped at 90 seconds of real time, to
            // move at least 0.03 from its starting position.
            float habitatStart = Time.time;
            float habitatWait = Time.realtimeSinceStartup + 90f;
            Debug.Log($"CLOUDFERN_V46_WILDLIFE_BEGIN gameTime={Time.time} scale={Time.timeScale} " +
                $"position={lizard.transform.position:F4} restingUntil=" +
                $"{typeof(IslandLizardHabitat).GetField("restingUntil", Private).GetValue(lizard)}");
            while (Vector3.Distance(start, lizard.transform.position) < .03f &&
                Time.time - habitatStart < 30f && Time.realtimeSinceStartup < habitatWait)
            {
                if (MissionTimelineController.IsModalOpen)
                    typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(panel, null);
                Time.timeScale = 1f;
                yield return null;
            }
            // Casts down 3 units from 1.5 above the lizard against its habitatGround collider; the
            // result only feeds the failure message.
            FieldInfo supportField = typeof(IslandLizardHabitat).GetField("habitatGround", Private);
            var movedSupport = ((Collider)supportField.GetValue(lizard))
                .Raycast(new Ray(lizard.transform.position + Vector3.up * 1.5f,
                    Vector3.down), out RaycastHit supportHit, 3f);
            Require(Vector3.Distance(start, lizard.transform.position) > .03f,
                "retained chameleon moves on its newly supported route: position=" +
                $"{lizard.transform.position:F4} began={start:F4} elapsedGame=" +
                $"{Time.time - habitatStart:F3} scale={Time.timeScale} supported=" +
                $"{movedSupport} floor={supportHit.point:F4} normal={supportHit.normal:F4} " +
                $"restingUntil={typeof(IslandLizardHabitat).GetField("restingUntil", Private).GetValue(lizard)}");

            // Clears the moon override and goes back to noon, so the normal-camera stage is not
            // lit by the last moon view.
            clock.ClearLunarDayOverride();
            clock.SetTimeOfDay(12f);
            Vector3[] normalPoints = { landingPoint, rest.Rest, perch.Centre };
            // For each of the landing, rest and perch points, the player's normal control is
            // turned on and left to settle, then checked, captured and turned off again for the
            // next point.
            foreach (Vector3 normalPoint in normalPoints)
            {
            Move(player, normalPoint + Vector3.up * .04f);
            camera.fieldOfView = cameraField;
            foreach (MonoBehaviour control in cameraControls) control.enabled = true;
            body.isKinematic = false;
            controller.enabled = true;
            // Waits 60 frames so the controller and camera scripts can settle before the pose is
            // checked.
            for (int i = 0; i < 60; i++) yield return null;
            // The player must be grounded within 2 planar units of the point, and the camera
            // within 35.
            Require(controller.IsOnGround && !controller.IsSwimming && !controller.IsFlying &&
                PlanarDistance(player.position, normalPoint) < 2f &&
                PlanarDistance(camera.transform.position, normalPoint) < 35f,
                "normal player controller and camera settle on the installed activity position");
            // The capture name ends in arrival, rest or perch, chosen by comparing the point with
            // the landing and rest positions.
            yield return CaptureCloudfernInstalledFrame(camera, "normal-camera-" +
                (normalPoint == landingPoint ? "arrival" : normalPoint == rest.Rest ?
                    "rest" : "perch"));
            foreach (MonoBehaviour control in cameraControls) control.enabled = false;
            controller.enabled = false;
            body.isKinematic = true;
            }

            // Sending the player and camera far from the island removes every nearby observer, so
            // the streamer can unload its detail.
            Move(player, new Vector3(-380f, 20f, -80f));
            camera.fieldOfView = 52f;
            camera.transform.position = cloudfernOrigin + new Vector3(-800f, 180f, -400f);
            camera.transform.LookAt(cloudfernOrigin + Vector3.up * 35f);
            yield return WaitStream(() => !streamer.DetailLoaded && streamer.ProxyVisible,
                "real distant observer and absent company unload installed detail");
            // A throwaway object left at the landing point checks whether route proximity and the
            // fine-depth tile report the area as occupied, apart from the player.
            GameObject presence = new GameObject("Disposable native corridor lifecycle probe");
            presence.transform.position = landingPoint;
            // Logs the unload state before the wait, including how many route owners exist and the
            // global shore-depth count.
            Debug.Log(string.Format(
                "CLOUDFERN_V46_UNLOAD_SIGNAL nearRoute={0} publishedFine={1} liveRouteOwners={2} publishedTiles={3}",
                CloudfernGroundRoutes.IsNear(presence.transform, 6f), VerifyCloudfernFlow(),
                UnityEngine.Object.FindObjectsByType<CloudfernGroundRoutes>().Length,
                Shader.GetGlobalFloat("_LocalShoreDepthCount")));
            // Unload is complete only when the probe is no longer near a route and no fine-depth
            // tile answers at the landing.
            yield return WaitStream(() => !CloudfernGroundRoutes.IsNear(presence.transform, 6f) &&
                !VerifyCloudfernFlow(),
                "completed unload releases near-site formation ownership and its actual published fine-depth tile");
            camera.transform.position = cloudfernOrigin + new Vector3(-450f, 175f, -300f);
            camera.transform.LookAt(cloudfernOrigin + Vector3.up * 35f);
            yield return CaptureCloudfernInstalledFrame(camera, "stream-proxy");
            // After capturing from the closer position, the detail must still be unloaded and the
            // proxy visible.
            Require(!streamer.DetailLoaded && streamer.ProxyVisible,
                "same 541m observer remains outside load distance");
            // Moving the player back onto the landing is the only change used to start the reload.
            Move(player, landingPoint + Vector3.up * .04f);
            yield return WaitStream(() => streamer.DetailLoaded,
                "real actor occupancy reloads ready detail");
            yield return CaptureCloudfernInstalledFrame(camera, "stream-detail");
            // After reload, both the player and the probe must be near a route and the fine-depth
            // tile must answer again.
            Require(CloudfernGroundRoutes.IsNear(player, 6f) &&
                CloudfernGroundRoutes.IsNear(presence.transform, 6f) && VerifyCloudfernFlow(),
                "reloaded authored route and published fine-depth tile restore actual near-site ownership");
            UnityEngine.Object.Destroy(presence);
            // Counts across every root of the Cloudfern scene, so a second depth patch left over
            // from the earlier load would fail this check.
            Require(SceneManager.GetSceneByName("Cloudfern").GetRootGameObjects()
                .SelectMany(root => root.GetComponentsInChildren<WaterLocalDepthPatch>())
                .Count() == 1, "reentry has exactly one fine-depth owner");
            Debug.Log("CLOUDFERN_V46_INSTALLED_VIEWS_PASS " +
                "actualStreamingUnloadReload=true sharedNativeField=true " +
                "chameleonMoved=true fourClockBoundPracticals=true " +
                "normalCameraControlledActivityPoses=true capture=" +
                (Application.isEditor ? "secondaryEditorRender" : "presentedStandaloneFrame") +
                " manualTraversalAcceptance=false");
        }
    }
}
