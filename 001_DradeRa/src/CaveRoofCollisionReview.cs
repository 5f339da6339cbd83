/*
 * Coroutine that checks, in the CrystalCave scene, that the player dragon flying upward is stopped
 * by the cave roof and that its follow camera stays clear of the roof. Run loads the scene if
 * needed, turns on cave lights and applies cave atmosphere. It then attaches an instance of this
 * component to the player, whose Update keeps writing the controller's private vertical input. At
 * each of three fixed points it teleports the dragon into flight and spins yaw and sweeps pitch
 * for seven seconds. Every frame it asserts roof coverage, roof clearance and continued flight
 * through the controller's private fields and methods, reached by reflection. Any failed check
 * throws InvalidOperationException and ends the coroutine. On success it logs a summary and writes
 * Result.txt into the given directory.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Deterministic review of cave-local flight against the authored roof. It
/// feeds the shipping dragon controller continuous up/yaw/pitch input, verifies
/// that upward motion is stopped by the roof, captures an orbiting screenshot,
/// and fails if flight ends.
/// </summary>
[DefaultExecutionOrder(100)]
public sealed class CaveRoofCollisionReview : MonoBehaviour
{
    /// <summary>
    /// Binding flags for the controller's private instance fields and methods used by reflection
    /// throughout.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    private WowDragonController player;
    private bool ascend;

    /// <summary>
    /// Looks the field up by name on every call and throws MissingFieldException when the
    /// controller has no such private field, so a renamed field stops the run at once.
    /// </summary>
    private static void Set(WowDragonController p, string name, object value)
    {
        FieldInfo f = typeof(WowDragonController).GetField(name, Private);
        if (f == null) throw new MissingFieldException(typeof(WowDragonController).FullName, name);
        f.SetValue(p, value);
    }

    /// <summary>
    /// With execution order 100, this runs after scripts at the default order 0. It rewrites the
    /// input every frame, so the controller sees steady upward input while ascend is set and zero
    /// after.
    /// </summary>
    private void Update()
    {
        if (player != null) Set(player, "verticalInput", ascend ? 1f : 0f);
    }

    public static IEnumerator Run(string directory, bool screenshots)
    {
        var cave = SceneManager.GetSceneByName("CrystalCave");
        if (!cave.isLoaded)
        {
            yield return SceneManager.LoadSceneAsync("CrystalCave", LoadSceneMode.Additive);
        }

        // Scans every Transform in the loaded scenes. Under each object tagged CaveLights it
        // activates only the direct children.
        foreach (var root in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
        {
            if (root.CompareTag("CaveLights"))
            {
                foreach (Transform light in root) light.gameObject.SetActive(true);
            }
        }
        foreach (var tuner in UnityEngine.Object.FindObjectsByType<CaveSceneTuner>(FindObjectsSortMode.None))
            tuner.ApplyCaveAtmosphere();

        var player = UnityEngine.Object.FindFirstObjectByType<WowDragonController>();
        if (player == null) throw new InvalidOperationException("No shipping player for cave roof review.");
        // A static coroutine has no Update of its own, so the per-frame input is driven by this
        // component added to the player and linked back to it.
        var driver = player.gameObject.AddComponent<CaveRoofCollisionReview>();
        driver.player = player;

        player.SetReviewFlightCapacity(600f, true);
        Rigidbody body = player.GetComponent<Rigidbody>();
        Transform camera = player.cameraTransform;

        // Three distinct authored sightlines span both axial and lateral cave
        // camera directions. Each spot then ascends against the roof while orbiting.
        Vector3[] locations =
        {
            new Vector3(-3611f, 14f, 134f),
            new Vector3(-3611f, 14f, 122f),
            new Vector3(-3605.2f, 14f, 120.2f)
        };
        int checkedFrames = 0;
        float minimumCameraClearance = float.PositiveInfinity;
        Directory.CreateDirectory(directory);

        for (int location = 0; location < locations.Length; location++)
        {
            Set(player, "roofSceneSignature", int.MinValue);
            Vector3 position = FindClearFlightPosition(player, locations[location]);
            body.position = position;
            player.transform.position = position;
            // Clears velocity left over from the previous location so each ascent starts from
            // rest.
            body.linearVelocity = Vector3.zero;
            Set(player, "flying", true);
            Set(player, "swimming", false);
            // A mature private flight, not the ascent/landing grace period.
            Set(player, "flightStartedTime", Time.time - 10f);
            Set(player, "roofSceneSignature", int.MinValue);
            camera.position = position + Vector3.up * 30f; // prove downward recovery

            driver.ascend = true;
            // Pushes the teleported transforms into physics before any overlap or raycast query.
            Physics.SyncTransforms();
            float start = Time.time;
            // Each location runs for seven seconds of game time. Yaw grows 90 degrees per second,
            // a full orbit every 4 s. PingPong(age × 0.4, 1) rises 0→1 over 2.5 s and falls back
            // over the next 2.5 s, so pitch sweeps between 5 and 65. For example, age 1.25 gives
            // 0.5, which is 35 degrees.
            while (Time.time - start < 7f)
            {
                float age = Time.time - start;
                Set(player, "yaw", age * 90f);
                Set(player, "pitch", Mathf.Lerp(5f, 65f, Mathf.PingPong(age * 0.4f, 1f)));
                yield return null;
                // Checks start only after a quarter second, so the camera placed 30 m up is not
                // tested before it has had frames to move.
                if (age < 0.25f) continue;

                Physics.SyncTransforms();
                // A radius of 95% of the camera's collision radius leaves a small tolerance. The
                // query covers all layers and ignores triggers.
                if (Physics.OverlapSphere(camera.position, player.cameraCollisionRadius * 0.95f,
                        ~0, QueryTriggerInteraction.Ignore).Any(IsRoof))
                {
                    throw new InvalidOperationException("Camera intersects cave roof at " + camera.position);
                }
                // The third element is the out parameter. Invoke writes the roof height back into
                // this array, which is then read at index 2.
                var cameraClearance = new object[] { camera.position, player.cameraCollisionRadius, 0f };
                if (!(bool)typeof(WowDragonController).GetMethod("TryGetCaveRoofHeight", Private)
                        .Invoke(player, cameraClearance))
                    throw new InvalidOperationException("Review camera has left roof coverage at " + camera.position);
                float roofUnderCamera = (float)cameraClearance[2];
                // Clearance is roof height minus camera height. Only the smallest value over all
                // frames and locations is kept, and it is reported, not asserted.
                minimumCameraClearance = Mathf.Min(minimumCameraClearance, roofUnderCamera - camera.position.y);

                // Query geometry directly. The body collider must stay below the
                // roof surface and flight must not end.
                var roofProbe = new object[] { body.position, 0.5f, 0f };
                if (!(bool)typeof(WowDragonController).GetMethod("TryGetCaveRoofHeight", Private)
                        .Invoke(player, roofProbe))
                    throw new InvalidOperationException("Review dragon has left roof coverage.");
                float directRoofHeight = (float)roofProbe[2];
                // The collider's top may reach at most 0.02 above the probed roof. With the roof
                // at 20.00, a top of 20.03 fails.
                if (player.GetComponent<Collider>().bounds.max.y > directRoofHeight + 0.02f)
                    throw new InvalidOperationException("Dragon crossed cave roof at " + body.position);
                if (!player.IsFlying)
                    throw new InvalidOperationException("Cave flight review unexpectedly landed at " + body.position);
                // Counts frames that passed every check, summed across all locations.
                checkedFrames++;
            }

            // Release and immediately assert the close cave-follow camera.
            driver.ascend = false;
            // Asks the controller for its camera target with ascend released. The camera must
            // still be at least 1 m away from it.
            var target = (Vector3)typeof(WowDragonController)
                .GetMethod("CalculateCameraTarget", Private).Invoke(player, null);
            if (Vector3.Distance(camera.position, target) < 1f)
                throw new InvalidOperationException("Cave follow camera lost its usable viewing distance.");
            // Colliders overlapping the target sphere, excluding the dragon's own hierarchy. They
            // are only logged for diagnosis, not asserted.
            string blockers = string.Join(";", Physics.OverlapSphere(target, player.cameraCollisionRadius, ~0,
                    QueryTriggerInteraction.Ignore).Where(c => !c.transform.IsChildOf(player.transform))
                    .Select(c => c.name + "@" + c.bounds));
            Debug.Log($"CAVE_ROOF_LOCATION pass=True index={location} dragon={body.position} camera={camera.position} flying={player.IsFlying} target={target} blockers={blockers}");
            if (screenshots)
            {
                // Waiting for the end of the frame lets the capture include the fully rendered
                // frame.
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(directory, $"CaveRoof-{location}.png"));
            }
        }

        // Every flag is written as True because any failed check has already thrown before this
        // point.
        var result = $"CAVE_ROOF_REVIEW pass=True locations={locations.Length} checkedFrames={checkedFrames} minimumCameraClearance={minimumCameraClearance:F3} ascending=True orbiting=True embeddedRecovery=True";
        Debug.Log(result); File.WriteAllText(Path.Combine(directory, "Result.txt"), result);
        UnityEngine.Object.Destroy(driver);
    }

    /// <summary>
    /// Candidates lie on a 41 × 41 grid with 2 m spacing, covering −40 to +40 m in x and z around
    /// the preferred point. They are tried nearest first, and equal distances keep their x-then-z
    /// order because OrderBy is stable.
    /// </summary>
    private static Vector3 FindClearFlightPosition(WowDragonController player, Vector3 preferred)
    {
        // Keep the body beneath a nearby roof while leaving at least eight metres
        // between floor and roof. Grid choice is deterministic.
        foreach (var offset in Enumerable.Range(-20, 41)
                     .SelectMany(x => Enumerable.Range(-20, 41), (x, z) => new { x, z })
                     .OrderBy(n => n.x * n.x + n.z * n.z)
                     .Select(n => new Vector3(n.x * 2f, 0f, n.z * 2f)))
        {
            Vector3 candidate = preferred + offset;
            var arguments = new object[] { candidate, 1f, 0f };
            if (!(bool)typeof(WowDragonController).GetMethod("TryGetCaveRoofHeight", Private)
                    .Invoke(player, arguments))
                continue;
            float roofHeight = (float)arguments[2];
            // The ray starts 0.1 below the roof so it begins inside the open space rather than in
            // the roof collider.
            candidate.y = roofHeight - 0.1f;
            var lowerHits = Physics.RaycastAll(candidate, Vector3.down, 40f,
                    ~0, QueryTriggerInteraction.Ignore).Where(h => h.normal.y > 0.5f && !IsRoof(h.collider)
                        // A downward ray must not accept a character's own collider as a floor.
                        && !CharacterCollisionPolicy.IsCharacterCollider(h.collider)).OrderBy(h => h.distance).ToArray();
            // Requires an upward-facing floor within 40 m. For example, roof 20 and floor 10 leave
            // 10 m and pass, while floor 13 leaves 7 m and is skipped.
            if (lowerHits.Length == 0 || roofHeight - lowerHits[0].point.y < 8f) continue;
            candidate.y = lowerHits[0].point.y + 3f; // 3 m above the floor

            // The fixed capsule checks for cave-wall overlap.
            if (Physics.OverlapCapsule(candidate, candidate + Vector3.up * 4f, 1.5f,
                    ~0, QueryTriggerInteraction.Ignore)
                    .All(c => CharacterCollisionPolicy.IsCharacterCollider(c))) return candidate;
        }
        // Reached only after all 1681 grid candidates fail.
        throw new InvalidOperationException("No clear flight space near cave review point " + preferred);
    }

    /// <summary>
    /// A collider counts as roof when its scene name contains "cave" and its own name contains
    /// "canopy" or "roof", ignoring case.
    /// </summary>
    private static bool IsRoof(Collider c)
    {
        return c.gameObject.scene.name.IndexOf("cave", StringComparison.OrdinalIgnoreCase) >= 0
               && (c.name.IndexOf("canopy", StringComparison.OrdinalIgnoreCase) >= 0
                   || c.name.IndexOf("roof", StringComparison.OrdinalIgnoreCase) >= 0);
    }
}
