/*
 * Runs only when the game is launched with a specific command-line flag. After the first scene
 * loads it starts an isolated save test and creates a persistent host. The host loads the named
 * scene, waits up to 120 real seconds for a second scene, the main camera and the day-night
 * controller, and then freezes time and turns off the dragons, canvases and camera scripts. It
 * saves 15 PNG captures over three lighting phases and five distances around the densest patch of
 * trees. It then checks that the canopy covers every terrain tree and quits with exit code 0 or 1.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using DradeRa.Atmosphere;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace DradeRa.Environments
{
    /// <summary>Command-line review that captures the distant forest cover at several phases and distances.</summary>
    public sealed class DistantForestReview : MonoBehaviour
    {
        private const string Argument = "-distantForestReview";
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Does nothing unless the flag is present.
            if (!System.Environment.GetCommandLineArgs().Contains(Argument)) return;
            DradeRaSave.BeginIsolatedContractTest("DistantForest");
            GameObject host = new GameObject("Distant Forest Review");
            DontDestroyOnLoad(host);
            host.AddComponent<DistantForestReview>();
        }

        private IEnumerator Start()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            // The output directory is the argument that follows the flag.
            string directory = args[Array.IndexOf(args, Argument) + 1];
            Directory.CreateDirectory(directory); Application.runInBackground = true;
            Scene ocean = SceneManager.GetActiveScene();
            if (ocean.name != "CartoonDargonVerySmall")
                yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall", LoadSceneMode.Single);
            float deadline = Time.realtimeSinceStartup + 120f;
            // Polls once per frame against a real-time deadline; reaching the deadline is not a
            // failure in itself.
            while ((!SceneManager.GetSceneByName("ShippingOcean").isLoaded || Camera.main == null || FantasyDayNightController.Active == null)
                && Time.realtimeSinceStartup < deadline) yield return null;
            // Only the camera and the controller are required to proceed.
            if (Camera.main == null || FantasyDayNightController.Active == null)
            {
                Debug.LogError("DISTANT_FOREST_REVIEW startup failed");
                Finish(1); yield break;
            }
            // Only terrains that have trees are used, and the one with the most trees supplies the
            // target.
            Terrain[] terrains = Terrain.activeTerrains.Where(t => t.terrainData.treeInstanceCount > 0).ToArray();
            Terrain terrain = terrains.OrderByDescending(t => t.terrainData.treeInstanceCount).First();
            Vector3[] points = terrain.terrainData.treeInstances
                .Select(t => terrain.transform.position + Vector3.Scale(t.position, terrain.terrainData.size)).ToArray();
            // Buckets trees into 100 by 100 cells on x and z, so trees at x 210 and 250 share cell
            // 2, then takes the average position of the most populated cell.
            Vector3 target = points
                .GroupBy(p => new Vector2Int(Mathf.FloorToInt(p.x / 100f), Mathf.FloorToInt(p.z / 100f)))
                .OrderByDescending(g => g.Count()).Select(g => g.Aggregate(Vector3.zero, (a, p) => a + p) / g.Count()).First();
            target += Vector3.up * 8f;
            Camera camera = Camera.main;
            // Dragon control, UI and camera scripts are turned off so that nothing moves the
            // camera or covers the captures; only the URP camera data stays enabled.
            foreach (WowDragonController dragon in FindObjectsByType<WowDragonController>()) dragon.enabled = false;
            foreach (Canvas canvas in FindObjectsByType<Canvas>()) canvas.enabled = false;
            foreach (MonoBehaviour behaviour in camera.GetComponents<MonoBehaviour>())
                if (behaviour is not UniversalAdditionalCameraData)
                    behaviour.enabled = false;
            camera.transform.SetParent(null, true);
            // The camera is disabled so it renders only through Capture, and a time scale of zero
            // freezes the simulation.
            camera.enabled = false; camera.farClipPlane = 2400f; camera.fieldOfView = 55f; Time.timeScale = 0f;
            foreach (int lunarDay in new[] { -1, 0, 14 })
            {
                // Lunar day -1 stands for daytime at hour 15 with lunar day 0; days 0 and 14 are
                // shot at hour 0 and labelled new and full moon.
                float timeOfDay = lunarDay < 0 ? 15f : 0f;
                string label = lunarDay < 0 ? "day" : lunarDay == 0 ? "newMoon" : "fullMoon";
                FantasyDayNightController.Active.SetLunarDay(Mathf.Max(0, lunarDay));
                FantasyDayNightController.Active.SetTimeOfDay(timeOfDay);
                foreach (float distance in new[] { 1200f, 800f, 520f, 300f, 100f })
                {
                    // Waits half a second of real time, which still passes while the time scale is
                    // zero.
                    yield return new WaitForSecondsRealtime(.5f);
                    // The camera sits behind and above the target, so a distance of 800 places it
                    // at (0, 160, -800) from the target.
                    camera.transform.position = target + new Vector3(0f, distance * .2f, -distance);
                    camera.transform.LookAt(target);
                    // Distances are zero-padded, so the nearest daytime shot is
                    // forest_day_0100.png.
                    Capture(camera, Path.Combine(directory, $"forest_{label}_{distance:0000}.png"));
                }
            }
            // Single throws unless exactly one cover exists.
            DistantForestCover cover = FindObjectsByType<DistantForestCover>().Single();
            // Every tree on the trees-bearing terrains must appear in the cover's count.
            if (cover.TreeCount != terrains.Sum(t => t.terrainData.treeInstanceCount))
            {
                Debug.LogError("Distant canopy coverage does not match authored trees.");
                Finish(1); yield break;
            }
            Debug.Log($"DISTANT_FOREST_REVIEW pass=True trees={cover.TreeCount} batches={cover.BatchCount} target={target} captures=15 phases=day,newMoon,fullMoon distances=100,300,520,800,1200");
            Finish(0);
        }

        /// <summary>
        /// Quits the player with the given exit code.
        /// </summary>
        private static void Finish(int code) => Application.Quit(code);

        private static void Capture(Camera camera, string path)
        {
            // Renders into a temporary 1600 by 900 target with a 24-bit depth buffer.
            RenderTexture buffer = RenderTexture.GetTemporary(1600, 900, 24, RenderTextureFormat.ARGB32);
            RenderTexture old = RenderTexture.active;
            Texture2D image = new Texture2D(1600, 900, TextureFormat.RGB24, false);
            try { camera.targetTexture = buffer;
                // Queues the canopy draws for this camera before the manual render so the capture
                // includes them.
                foreach (DistantForestCover cover in FindObjectsByType<DistantForestCover>()) cover.DrawForCamera(camera);
                camera.Render(); RenderTexture.active = buffer;
                image.ReadPixels(new Rect(0, 0, 1600, 900), 0, 0); image.Apply(false); File.WriteAllBytes(path, image.EncodeToPNG());
            }
            finally { camera.targetTexture = null; RenderTexture.active = old; Destroy(image); RenderTexture.ReleaseTemporary(buffer); }
        }
    }
}
