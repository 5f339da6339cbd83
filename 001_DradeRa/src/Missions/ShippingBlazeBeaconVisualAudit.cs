/*
 * When launched with the audit flag, this seeds an isolated save with one mission accepted and
 * active. It then loads the gameplay scene and finds the single Blaze fire target, placing the
 * player and main camera around the target's preview geometry. It checks that the compass points
 * at the beacon and that the preview is visible and inside the viewport, then writes a screenshot.
 * Install does the save setup and adds the component, and its Start coroutine does the rest. The
 * result is reported by a tagged log line and an exit code: 0 on success, 26 through Fail, with
 * progress cleared and the isolated test ended either way.
 */
using System;
using System.Collections;
using System.Linq;
using DradeRa.Persistence;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace DradeRa.Missions
{
    /// <summary>
    /// Exercises the real Blaze contract path in the packaged shipping scene and captures its activation preview.
    /// </summary>
    public sealed class ShippingBlazeBeaconVisualAudit : MonoBehaviour
    {
        private const string Argument = "-shippingBlazeBeaconVisualAudit";
        private const string OutputArgument = "-blazeBeaconAuditOutput";
        private const string SceneName = "CartoonDargonVerySmall";
        private const string MissionId = "gale-young-friends";

        /// <summary>
        /// Matches the flag anywhere on the command line, ignoring case.
        /// </summary>
        public static bool IsRequested => System.Environment.GetCommandLineArgs()
            .Any(value => string.Equals(value, Argument, StringComparison.OrdinalIgnoreCase));

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (!IsRequested)
            {
                return;
            }

            // The isolated test begins before progress is cleared and the mission keys are
            // written; both the success path and Fail end it.
            DradeRaSave.BeginIsolatedContractTest("BlazeBeaconVisual");
            DradeRaSave.ClearKnownProgress();
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key($"DradeRa.Mission.Accepted.{MissionId}"), 1);
            SyncedPlayerPrefs.SetString(DradeRaSave.Key("DradeRa.Mission.Active"), MissionId);

            var host = new GameObject("ShippingBlazeBeaconVisualAudit");
            // Keeps the host, and so the Start coroutine, alive across the scene load that Start
            // may trigger.
            DontDestroyOnLoad(host);
            host.AddComponent<ShippingBlazeBeaconVisualAudit>();
        }

        private IEnumerator Start()
        {
            // Requests a fixed windowed resolution so every run frames and captures at the same
            // size.
            Screen.SetResolution(1920, 1080, false);
            if (SceneManager.GetActiveScene().name != SceneName)
            {
                var operation = SceneManager.LoadSceneAsync(SceneName);
                // LoadSceneAsync returns null when the scene cannot be loaded, so this is reported
                // as a failure instead of waiting forever.
                if (operation == null)
                {
                    Fail("Could not load the shipping gameplay scene.");
                    yield break;
                }

                while (!operation.isDone)
                {
                    yield return null;
                }
            }

            // The wait gives up after 45 real seconds without failing; a missing camera is then
            // caught by the checks below.
            var deadline = Time.realtimeSinceStartup + 45f;
            while ((Camera.main == null || !MissionTimelineController.IsAccepted(MissionId)) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            DragonFireTarget beacon;
            Camera camera;
            Renderer[] renderers;
            Bounds bounds;
            try
            {
                // Single throws if there is no Blaze target or more than one, counting inactive
                // objects; the catch turns that into a failure.
                beacon = FindObjectsByType<DragonFireTarget>(FindObjectsInactive.Include)
                    .Single(item => item.ActivityId == DragonFireTargetActivities.Blaze);
                camera = Camera.main ?? throw new InvalidOperationException("No Main Camera is active.");
                var root = beacon.ObjectiveTarget ?? throw new InvalidOperationException("Blaze has no preview root.");
                // Leaves out particle renderers and any renderer that is disabled or forced off,
                // so the bounds cover only solid preview geometry.
                renderers = root.GetComponentsInChildren<Renderer>(false)
                    .Where(item => item != null && item is not ParticleSystemRenderer && item.enabled && !item.forceRenderingOff)
                    .ToArray();
                // Requires the pre-activation state: the mission is available, the beacon is
                // unlit, and the preview is active with something to render.
                if (!beacon.IsMissionAvailable || beacon.IsLit || !root.gameObject.activeInHierarchy || renderers.Length == 0)
                {
                    throw new InvalidOperationException(
                        $"Real activation branch is unavailable: available={beacon.IsMissionAvailable}, lit={beacon.IsLit}, " +
                        $"active={root.gameObject.activeInHierarchy}, renderers={renderers.Length}.");
                }

                // Unions all renderer bounds; for example, boxes spanning x 0..1 and x 2..4 give x
                // 0..4 with a centre at x 2.
                bounds = renderers[0].bounds;
                foreach (var renderer in renderers.Skip(1)) bounds.Encapsulate(renderer.bounds);
                // A size under 0.5 on any single axis fails, even if the other axes are large.
                if (bounds.size.x < .5f || bounds.size.y < .5f || bounds.size.z < .5f)
                {
                    throw new InvalidOperationException($"Real preview is physically tiny: bounds={bounds.size:F3}.");
                }

                var player = GameObject.FindGameObjectWithTag("Player");
                if (player == null) throw new InvalidOperationException("No tagged player is active.");
                // Compose from validated world bounds, independent of island grouping or authored transform scale.
                player.transform.position = bounds.center + new Vector3(0f, 0f, 3f);
                // Disables every script on the player so nothing moves it away from the placed
                // position.
                foreach (var behaviour in player.GetComponents<MonoBehaviour>())
                {
                    behaviour.enabled = false;
                }
                foreach (var behaviour in camera.GetComponents<MonoBehaviour>())
                {
                    // The URP camera data stays enabled because the camera renders through it;
                    // every other camera script is switched off.
                    if (behaviour is not UniversalAdditionalCameraData) behaviour.enabled = false;
                }
                // Detaches the camera while keeping its world pose, so a moving parent cannot drag
                // it off the framing.
                camera.transform.SetParent(null, true);
                // The camera sits 5 units along +x and 2 up from the centre, aimed a quarter unit
                // above it.
                camera.transform.position = bounds.center + new Vector3(5.0f, 2.0f, 0f);
                camera.transform.LookAt(bounds.center + Vector3.up * 0.25f);
            }
            catch (Exception exception)
            {
                Fail(exception.Message);
                yield break;
            }

            // Waits 90 frames so the compass and renderer visibility can update, then waits to the
            // end of a frame before checking and capturing.
            for (var frame = 0; frame < 90; frame++) yield return null;
            yield return new WaitForEndOfFrame();
            try
            {
                // The compass target must be the beacon itself or one of its descendants.
                if (!MissionTimelineController.TryGetCompassTarget(out var target, out var label) ||
                    target == null ||
                    !(target.IsChildOf(beacon.transform) || target == beacon.transform))
                {
                    throw new InvalidOperationException($"Compass does not target the real Blaze activation preview: label='{label}', target='{HierarchyPath(target)}'.");
                }
                // Renderer.isVisible is true when any camera renders the object, so at least one
                // preview renderer must be drawn.
                if (!renderers.Any(item => item.isVisible))
                {
                    throw new InvalidOperationException("The real Blaze preview has no renderer visible to the standalone camera.");
                }
                var viewport = camera.WorldToViewportPoint(bounds.center);
                // A z of zero or less means the centre is behind the camera.
                if (viewport.z <= 0f || viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f)
                {
                    throw new InvalidOperationException($"The real Blaze preview is outside the standalone camera viewport: {viewport:F3}.");
                }

                var outputPath = GetArgument(OutputArgument);
                if (string.IsNullOrWhiteSpace(outputPath))
                {
                    outputPath = System.IO.Path.Combine(Application.persistentDataPath, "shipping-blaze-beacon.png");
                }
                // GetArgument already returns a full path, so the directory part is always
                // available to create.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outputPath));
                // The screenshot is written later in the frame, which is why the success path
                // waits two real seconds before quitting.
                ScreenCapture.CaptureScreenshot(outputPath);
                Debug.Log(
                    $"SHIPPING_BLAZE_BEACON_VISUAL_AUDIT pass=True mission='{MissionId}' activity={DragonFireTargetActivities.Blaze} " +
                    $"owner='{beacon.DisplayName}' activationRoot='{HierarchyPath(beacon.ObjectiveTarget)}' " +
                    $"rendererCount={renderers.Length} boundsCenter={bounds.center:F3} boundsSize={bounds.size:F3} " +
                    $"visibleRenderers={renderers.Count(item => item.isVisible)} compassLabel='{label}' " +
                    $"viewport={viewport:F3} screenshot='{outputPath}' isolatedSave=True.");
            }
            catch (Exception exception)
            {
                Fail(exception.Message);
                yield break;
            }

            yield return new WaitForSecondsRealtime(2f);
            DradeRaSave.ClearKnownProgress();
            DradeRaSave.EndIsolatedContractTest();
            Application.Quit(0);
        }

        private static string GetArgument(string name)
        {
            var arguments = System.Environment.GetCommandLineArgs();
            // Stops one short of the end so the flag always has a following value; a trailing flag
            // yields the default path.
            for (var index = 0; index < arguments.Length - 1; index++)
            {
                if (string.Equals(arguments[index], name, StringComparison.OrdinalIgnoreCase))
                {
                    return System.IO.Path.GetFullPath(arguments[index + 1]);
                }
            }

            return string.Empty;
        }

        private static string HierarchyPath(Transform transform)
        {
            if (transform == null) return "<missing>";
            var path = transform.name;
            // Walks up to the root, prefixing each parent's name, giving for example
            // "Island/Beacon/Preview".
            while (transform.parent != null)
            {
                transform = transform.parent;
                path = $"{transform.name}/{path}";
            }
            return path;
        }

        private void Fail(string reason)
        {
            enabled = false;
            DradeRaSave.ClearKnownProgress();
            DradeRaSave.EndIsolatedContractTest();
            Debug.LogError($"SHIPPING_BLAZE_BEACON_VISUAL_AUDIT pass=False {reason}");
            // Exit code 26 lets an external runner tell a failed audit apart from a pass, which
            // exits with 0.
            Application.Quit(26);
        }
    }
}
