/*
 * Scene checks for the southern haven ponds and for powered flight with the companion Gale, each
 * written as a coroutine that moves the player, camera and companions in the running scene and
 * records screenshots through Capture. InspectPondLayers and VerifySouthernPonds find the same
 * pond root by its hierarchy path and use PondBedHeight to pick the LocalWaterSurface above the
 * lowest terrain as a pond's deepest point. VerifySouthernPonds and VerifyPoweredFlight disable
 * WowDragonController so Unity stops calling it, then write its private input fields and invoke
 * its private step methods by reflection once per physics step, so the controller's own physics
 * runs on scripted input. Each expectation is passed to Require with a message naming what should
 * hold.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using AbstractOcclusion.WebGpuWater;
using DradeRa.CharacterReview;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environments;
using DradeRa.Habitats;
using DradeRa.Missions;
using DradeRa.Water;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    public sealed partial class HavenJourneyPartyReview : MonoBehaviour
    {
        /// <summary>
        /// Examines only the pond child named "Right Frog Pond" and captures it four ways from
        /// fixed poses: both water layers, from the bank, with the pond mesh hidden, and with the
        /// ocean scene's roots deactivated.
        /// </summary>
        IEnumerator InspectPondLayers()
        {
            var pond = GameObject.Find("Generated/Meadow/Southern Haven Ponds");
            Require(pond != null, "pond layer inspection finds authored habitats");
            var camera = Camera.main; Require(camera != null, "pond layer inspection uses shipping camera"); var player = GameObject.FindGameObjectWithTag("Player");
            player.GetComponent<WowDragonController>().enabled = false; player.GetComponent<Rigidbody>().isKinematic = true;
            // Every camera script except the URP data component is disabled so nothing repositions
            // the camera after this coroutine places it.
            foreach (var item in camera.GetComponents<MonoBehaviour>()) if (!(item is UniversalAdditionalCameraData)) item.enabled = false;
            // Detaching with worldPositionStays true keeps the camera where it is, and later
            // position writes are plain world positions that no longer follow a parent.
            camera.transform.SetParent(null, true);
            var ocean = SceneManager.GetSceneByName("ShippingOcean"); Require(ocean.isLoaded, "additive shipping ocean is loaded for layer comparison");
            // Only roots active at this moment are recorded, so the PondOnly step later
            // reactivates exactly these and leaves roots that started inactive alone.
            var oceanRoots = ocean.GetRootGameObjects().Where(item => item.activeSelf).ToArray();
            foreach (Transform pondWater in pond.transform.Cast<Transform>().Where(item => item.name == "Right Frog Pond"))
            {
                var filter = pondWater.Find("Terrain-Fitted Pond Water").GetComponent<MeshFilter>(); var waterTransform = filter.transform;
                // Mesh bounds are in local space; TransformPoint gives the world centre whose y
                // serves as the pond's water level.
                var centre = waterTransform.TransformPoint(filter.sharedMesh.bounds.center);
                // Ordering by PondBedHeight picks the surface over the lowest terrain; that method
                // throws if any surface lies outside every active terrain.
                var deepest = pondWater.GetComponentsInChildren<LocalWaterSurface>().OrderBy(item => PondBedHeight(item.transform.position)).First().transform.position;
                // The view is centred over the deepest point horizontally but at the water's
                // height.
                var viewCentre = new Vector3(deepest.x, centre.y, deepest.z);
                var renderer = filter.GetComponent<Renderer>();
                Require(pondWater.GetComponentInChildren<WaterExclusionVolume>() != null, "deep pond owns a package ocean exclusion");
                // This count is taken over the whole scene, not per pond.
                Require(UnityEngine.Object.FindObjectsByType<WaterExclusionVolume>(FindObjectsSortMode.None).Length <= 4, "pond repair stays within package exclusion budget");
                // A null sourceAssetPath is treated as empty, so it simply fails the "lily" match.
                var lilies = pondWater.GetComponentsInChildren<GeneratedEnvironmentObject>().Where(item => (item.sourceAssetPath ?? "").IndexOf("lily", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
                Require(lilies.Length == 5, "five retained original lily clusters now belong to freshwater habitat");
                foreach (var lily in lilies)
                {
                    // Bounds start from the first renderer, including inactive ones, and grow to
                    // cover all parts of the cluster.
                    var parts = lily.GetComponentsInChildren<Renderer>(true); var bounds = parts[0].bounds;
                    foreach (var part in parts) bounds.Encapsulate(part.bounds);
                    // Waterlily assets must have their lowest point at the water, other lily
                    // assets their highest point.
                    var lastLeafAtRest = lily.sourceAssetPath.IndexOf("Waterlily", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The target is water level plus 0.025 within 0.05, so with water at 10.000
                    // the checked edge must lie strictly between 9.975 and 10.075.
                    Require(Mathf.Abs((lastLeafAtRest ? bounds.min.y : bounds.max.y) - (centre.y + 0.025f)) < 0.05f, "retained lily floats at local freshwater level: " + lily.name);
                }
                Debug.Log(string.Format("POND_LAYER_SURFACE pond={0} centre={1:F3} transform={2:F3} scale={3:F3} bounds={4} shader={5}", pondWater.name, centre, filter.transform.position, filter.transform.lossyScale, renderer.bounds, renderer.sharedMaterial.shader.name));
                // Logs every lily renderer in the scene, matched by its own name or its parent
                // asset path, whose centre is within 20 m horizontally of the pond, so lilies
                // outside the pond hierarchy also appear.
                foreach (var face in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Where(item => item.name.IndexOf("lily", StringComparison.OrdinalIgnoreCase) >= 0 || (item.GetComponentInParent<GeneratedEnvironmentObject>()?.sourceAssetPath ?? "").IndexOf("lily", StringComparison.OrdinalIgnoreCase) >= 0).Where(item => Vector2.Distance(new Vector2(item.bounds.center.x, item.bounds.center.z), new Vector2(centre.x, centre.z)) < 20f))
                    Debug.Log(string.Format("POND_LAYER_LILY pond={0} name={1} parent={2} min={3:F3} max={4:F3} waterY={5:F3}", pondWater.name, face.name, face.transform.parent?.name, face.bounds.min, face.bounds.max, centre.y));
                // The player sits 0.30 below the view centre and the camera 0.60 below it, looking
                // level across the pond; each capture follows half a second of frames after the
                // change.
                Move(player.transform, viewCentre + new Vector3(0, -0.30f, 0)); camera.transform.position = viewCentre + new Vector3(-2.0f, -0.60f, -2.0f); camera.transform.LookAt(viewCentre + new Vector3(1.0f, -0.60f, 3.0f)); yield return new WaitForSeconds(0.5f); yield return CapturePondLayer("Layers-" + pondWater.name + "-Both");
                camera.transform.position = viewCentre + new Vector3(-6f, 1.3f, -6f); camera.transform.LookAt(viewCentre); yield return new WaitForSeconds(.5f); yield return CapturePondLayer("Layers-" + pondWater.name + "-Bank");
                // The pond renderer is off only for this capture, from the same pose as the "Both"
                // shot, and is turned back on right after.
                camera.transform.position = viewCentre + new Vector3(-2.0f, -0.60f, -2.0f); camera.transform.LookAt(viewCentre + new Vector3(1.0f, -0.60f, 3.0f)); renderer.enabled = false; yield return new WaitForSeconds(0.5f); yield return CapturePondLayer("Layers-" + pondWater.name + "-OceanOnly"); renderer.enabled = true;
                // Ocean roots are hidden for the PondOnly shot and restored before the next pond.
                foreach (var root in oceanRoots) root.SetActive(false); yield return new WaitForSeconds(0.5f); yield return CapturePondLayer("Layers-" + pondWater.name + "-PondOnly"); foreach (var root in oceanRoots) root.SetActive(true);
            }
            Require(true, "read-only pond layer comparisons captured; no repair or visual acceptance implied");
        }
        IEnumerator CapturePondLayer(string name) { yield return Capture(name); }
        /// <summary>
        /// Returns the world height of the first active terrain whose horizontal footprint, edges
        /// included, contains the point; SampleHeight is relative to the terrain, so a terrain at y
        /// 5 sampling 3 gives 8.
        /// </summary>
        static float PondBedHeight(Vector3 point)
        {
            foreach (var terrain in Terrain.activeTerrains)
            {
                var local = point - terrain.transform.position;
                if (local.x >= 0 && local.z >= 0 && local.x <= terrain.terrainData.size.x && local.z <= terrain.terrainData.size.z)
                    return terrain.SampleHeight(point) + terrain.transform.position.y;
            }
            throw new InvalidOperationException("Pond test contact has no terrain support.");
        }

        /// <summary>
        /// Checks fixed counts of ponds, frogs and water triggers, then for each pond captures an
        /// overhead view, drops the player into the deepest water, and steers it out to the nearest
        /// frog's bank.
        /// </summary>
        IEnumerator VerifySouthernPonds()
        {
            var root = GameObject.Find("Generated/Meadow/Southern Haven Ponds");
            Require(root != null && root.transform.childCount == 4, "four authored southern ponds load in the shipping scene");
            Require(root.GetComponentsInChildren<FrogBankMotion>().Length == 12, "twelve accepted frogs retain their bank motion");
            var surfaces = root.GetComponentsInChildren<LocalWaterSurface>(); Require(surfaces.Length == 77 && surfaces.All(item => item.GetComponent<Collider>().isTrigger), "bounded pond contact bands retain actual water triggers");

            var player = GameObject.FindGameObjectWithTag("Player");
            var movement = player.GetComponent<WowDragonController>();
            var body = player.GetComponent<Rigidbody>();
            Require(movement != null && body != null, "production player physics is present");
            var cameraPrefab = Camera.main;
            foreach (Transform pond in root.transform)
            {
                var pondWater = pond.Find("Terrain-Fitted Pond Water");
                var filter = pondWater.GetComponent<MeshFilter>();
                // Height is read from the mesh bounds centre transformed into world space.
                var height = filter.transform.TransformPoint(filter.sharedMesh.bounds.center).y;
                var pondCentre = filter.transform.TransformPoint(filter.sharedMesh.bounds.center);
                // The controller's enabled state is saved and restored around the overhead
                // capture; the camera scripts disabled here stay disabled for later ponds.
                var movementWasEnabled = movement.enabled;
                movement.enabled = false;
                // Overhead pose: 24 m above the pond centre, offset 4 m on x and 8 m on z, looking
                // down at the centre.
                cameraPrefab.transform.position = pondCentre + new Vector3(-4f, 24f, -8f);
                cameraPrefab.transform.LookAt(pondCentre);
                foreach (var item in cameraPrefab.GetComponents<MonoBehaviour>()) if (!(item is UniversalAdditionalCameraData)) item.enabled = false;
                yield return Capture("Pond-" + pond.name);
                movement.enabled = movementWasEnabled;
                var deepest = pond.GetComponentsInChildren<LocalWaterSurface>().OrderBy(item => PondBedHeight(item.transform.position)).First();
                Move(player.transform, new Vector3(deepest.transform.position.x, height, deepest.transform.position.z));
                // GetSwimSampleY gives the height at which the controller samples water; the next
                // move shifts the player by the gap between that reading and a point 0.2 below the
                // surface.
                var probeMethod = typeof(WowDragonController).GetMethod("GetSwimSampleY", Private);
                var currentProbeAltitude = (float)probeMethod.Invoke(movement, null);
                Move(player.transform, player.transform.position + Vector3.up * ((height - .2f) - currentProbeAltitude));
                // The body turns dynamic and the controller runs itself for one second before
                // water height within 0.05 and swimming are required.
                body.isKinematic = false;
                yield return new WaitForSeconds(1f);
                Require(Mathf.Abs(movement.waterSurfaceY - height) < .05f, "local freshwater height resolves at " + pond.name);
                Require(movement.IsSwimming, "actual local pond contact starts native swimming at " + pond.name);

                // The nearest frog to the player marks the bank to swim toward.
                var bank = pond.GetComponentsInChildren<FrogBankMotion>().OrderBy(item => Vector3.Distance(item.transform.position, player.transform.position)).First().transform.position;
                var direction = bank - player.transform.position; direction.y = 0f; direction.Normalize();
                // With the controller disabled, the loop below becomes the only caller of its
                // FixedUpdate, run after the forced inputs are set.
                movement.enabled = false;
                typeof(WowDragonController).GetField("forwardInput", Private).SetValue(movement, 1f);
                typeof(WowDragonController).GetField("strafeInput", Private).SetValue(movement, 0f);
                typeof(WowDragonController).GetField("turnInput", Private).SetValue(movement, 0f);
                typeof(WowDragonController).GetField("rightMouseHeld", Private).SetValue(movement, true);
                var refreshWater = typeof(WowDragonController).GetMethod("UpdateWaterContact", Private);
                var shouldSwim = typeof(WowDragonController).GetMethod("ShouldSwim", Private);
                var fixedStep = typeof(WowDragonController).GetMethod("FixedUpdate", Private);
                var deadline = Time.time + 25f;
                // Continues while the player still swims or is more than 0.25 m from the bank
                // horizontally, and stops after 25 s of game time regardless; the outcome is
                // judged afterwards.
                while (Time.time < deadline && (movement.IsSwimming || Vector2.Distance(new Vector2(player.transform.position.x, player.transform.position.z), new Vector2(bank.x, bank.z)) > .25f))
                {
                    var bankCourse = bank - player.transform.position; bankCourse.y = 0f;
                    // Yaw is re-aimed at the bank each step, ignoring height difference.
                    typeof(WowDragonController).GetField("yaw", Private).SetValue(movement, Quaternion.LookRotation(bankCourse).eulerAngles.y);
                    // Water contact is refreshed and swimming recomputed before the step, so
                    // FixedUpdate acts on the current contact state.
                    refreshWater.Invoke(movement, null);
                    typeof(WowDragonController).GetField("swimming", Private).SetValue(movement, shouldSwim.Invoke(movement, null));
                    fixedStep.Invoke(movement, null);
                    yield return new WaitForFixedUpdate();
                }
                // Inputs are cleared and the controller resumes normal updates for 0.75 s; the
                // player must then be out of swimming and no more than 0.1 below the water height.
                typeof(WowDragonController).GetField("forwardInput", Private).SetValue(movement, 0f);
                typeof(WowDragonController).GetField("rightMouseHeld", Private).SetValue(movement, false);
                movement.enabled = true;
                yield return new WaitForSeconds(.75f);
                Debug.Log(string.Format("POND_NATIVE_BANK_EXIT pond={0} swimming={1} player={2} bank={3}", pond.name, movement.IsSwimming, player.transform.position, bank));
                Require(!movement.IsSwimming && player.transform.position.y >= height - .1f, "production dynamic physics reaches the dry bank at " + pond.name);
            }
            // Counted across all ponds by renderer name only; each lily's bounds diagonal must
            // exceed 0.3.
            var lilies = root.GetComponentsInChildren<Renderer>().Where(item => item.name.IndexOf("lily", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            Require(lilies.Length >= 21 && lilies.All(item => item.bounds.size.magnitude > 0.3f), "lily renderers preserve visible model scale");
        }

        /// <summary>
        /// Makes Midnight an adult, invites Gale, lifts both 45 m, then drives 40 s of scripted
        /// flight while measuring Gale's movement, wingbeat speed and final place relative to the
        /// player.
        /// </summary>
        IEnumerator VerifyPoweredFlight()
        {
            var player = GameObject.FindGameObjectWithTag("Player");
            var movement = player.GetComponent<WowDragonController>();
            var pilot = player.GetComponent<MidnightMovementPilot>();
            var gale = UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None).Single(r => r.Identity.DisplayName == "Gale");
            var timeline = UnityEngine.Object.FindFirstObjectByType<MissionTimelineController>();
            if (timeline) typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            // Time scale is reset to 1 so physics and game-time waits run at normal rate;
            // deadlines below use real time instead.
            Time.timeScale = 1f;

            // Waits up to 10 s for the player to land, since stage selection is required to
            // succeed on dry ground.
            var until = Time.realtimeSinceStartup + 10f;
            while (!movement.IsOnGround && Time.realtimeSinceStartup < until) yield return null;
            Require(pilot.SelectStage(DragonetteDevelopmentStage.Adult), "existing stage pilot selects accepted adult Midnight on dry ground");
            Require(gale.TrySelectFromHud(), "Gale joins through the existing invitation API");
            // Waits up to 25 s for Gale to finish leaving her tree and reach the following state.
            until = Time.realtimeSinceStartup + 25f;
            while ((gale.IsTreeTraversalActive || gale.State != DragonetteRecoveryState.ResidentFollowing) && Time.realtimeSinceStartup < until) yield return null;
            Require(gale.State == DragonetteRecoveryState.ResidentFollowing && !gale.IsTreeTraversalActive, "Gale physically departs her tree into the invited following state");
            var follower = gale.GetComponent<FollowMyLeader>();
            Require(follower.allowFlight, "controlled historical first-flight prerequisite enables Gale through the existing learning controller");

            movement.enabled = false;
            player.GetComponent<Rigidbody>().isKinematic = false;
            var sky = player.transform.position + Vector3.up * 45f;
            Move(player.transform, sky);
            // Gale starts 15 m from the player toward negative world z, at the same height.
            Move(gale.transform, sky - Vector3.forward * 15f);
            // SetFlying is called directly because the controller is disabled; IsFlying must then
            // report true.
            typeof(WowDragonController).GetMethod("SetFlying", Private).Invoke(movement, new object[] { true });
            Require(movement.IsFlying, "native flight guard accepts the controlled adult fixture");

            var type = typeof(WowDragonController);
            var step = type.GetMethod("FixedUpdate", Private);
            var animate = type.GetMethod("UpdateAnimator", Private);
            var visuals = type.GetMethod("LateUpdate", Private);
            type.GetField("rightMouseHeld", Private).SetValue(movement, true);
            type.GetField("strafeInput", Private).SetValue(movement, 0f);
            type.GetField("turnInput", Private).SetValue(movement, 0f);
            // Any change to this revision during the flight means the follower was relocated,
            // which RequireNoFlightRecovery turns into an exception.
            var revision = follower.TeleportRecoveryRevision;
            float travel = 0f, maximumStep = 0f, began = Time.realtimeSinceStartup;
            var previous = gale.transform.position;
            until = Time.realtimeSinceStartup + 40f;
            var captured = false; bool animatedPlayer = false, animatedFriend = false;
            while (Time.realtimeSinceStartup < until)
            {
                var elapsed = Time.realtimeSinceStartup - began;
                // Schedule: full forward for the first 33 s, then none; yaw 0 until 22 s, then 75,
                // giving a straight run, a turn and a stop within 40 s.
                type.GetField("forwardInput", Private).SetValue(movement, elapsed < 33f ? 1f : 0f);
                movement.visualAnimator.SetFloat("AxisY", elapsed < 33f ? 1f : 0f);
                type.GetField("verticalInput", Private).SetValue(movement, 0f);
                type.GetField("yaw", Private).SetValue(movement, elapsed < 22f ? 0f : 75f);
                // Physics step, animator update and LateUpdate run in that order each fixed step,
                // matching the order Unity would use.
                step.Invoke(movement, null); animate.Invoke(movement, null); visuals.Invoke(movement, null);
                yield return new WaitForFixedUpdate();
                // Gale's per-step displacement feeds the total distance and the largest single
                // step checked at the end: over 100 m total, no step of 0.8 m or more.
                var delta = Vector3.Distance(previous, gale.transform.position); maximumStep = Mathf.Max(maximumStep, delta); travel += delta; previous = gale.transform.position;
                RequireNoFlightRecovery(follower.TeleportRecoveryRevision == revision);
                // These flags stay true once any frame shows an animator speed above 1.6.
                animatedPlayer |= movement.visualAnimator && movement.visualAnimator.speed > 1.6f;
                animatedFriend |= gale.GetComponentsInChildren<Animator>().Any(a => a.isActiveAndEnabled && a.speed > 1.6f);
                // Once, after 17 s, Gale's offset projected on the player's forward must exceed
                // 0.5 m, and a screenshot is saved.
                if (!captured && elapsed > 17f) { Require(Vector3.Dot(gale.transform.position - player.transform.position, player.transform.forward) > .5f, "Gale takes point physically before the first turn, passing beside the player instead of pushing through its body"); captured = true; UnityEngine.ScreenCapture.CaptureScreenshot(Path.Combine(output, "Powered-Flight-Formation.png")); }
            }
            Require(travel > 100f && maximumStep < .8f && follower.TeleportRecoveryRevision == revision,
                "actual scene follower travels over one hundred metres through a turn and stop without relocation or frame jumps; measured travel=" + travel.ToString("F2") + "m maximum step=" + maximumStep.ToString("F3") + "m");
            Require(animatedPlayer && animatedFriend, "player and actual Gale animator both use faster powered wingbeats through their gameplay drivers");
            // The follower must hold a journey formation target distinct from the player's own
            // position.
            Require(follower.HasJourneyFormation && follower.CurrentJourneyTarget != player.transform.position, "actual journey coordinator owns Gale's point formation target");
            // After stopping, Gale must be within 2 m of that target and still more than 0.5 m
            // ahead along the player's forward.
            Require(Vector3.Distance(gale.transform.position, follower.CurrentJourneyTarget) < 2f && Vector3.Dot(gale.transform.position - player.transform.position, player.transform.forward) > .5f,
                "Gale physically settles ahead at the coordinator-owned point place after stopping; remaining=" + Vector3.Distance(gale.transform.position, follower.CurrentJourneyTarget).ToString("F3") + "m");
            yield return Capture("Powered-Flight-Stopped");
        }

        /// <summary>
        /// Throws immediately instead of going through Require, ending the flight loop on the first
        /// relocation.
        /// </summary>
        static void RequireNoFlightRecovery(bool condition)
        {
            if (!condition) throw new InvalidOperationException("Native flight relocated the invited companion.");
        }
    }
}
