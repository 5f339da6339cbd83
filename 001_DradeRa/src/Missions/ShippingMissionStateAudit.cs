/*
 * Runs a command-line-triggered self-test of the gameplay scene against isolated save data, then
 * quits the player with exit code 0 on success or 24 on failure. Before the first scene loads, a
 * hook checks the arguments, switches saves into a contract-test namespace, wipes known progress
 * and spawns a persistent runner whose Start coroutine drives the sequence. Each step writes save
 * keys through SyncedPlayerPrefs or DradeRaSave and reloads the scene so its initializers read
 * them. It then checks eggs, dragonettes, hearth cooking, nest delivery and Gale's follow
 * behaviour, and logs one tagged line per result. Any failure goes through Fail, which disables
 * the runner, and callers check enabled after each nested coroutine that can fail. A second switch
 * replaces the audit with a screenshot-only nest proof.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environment;
using DradeRa.Persistence;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace DradeRa.Missions
{
    /// <summary>
    /// Opt-in release audit. It isolates all known player progress behind a contract-test
    /// preferences namespace, then proves that authored interactable eggs, dragonettes,
    /// nest visuals, and hatchling colliders form three coherent Unity save states.
    /// </summary>
    public sealed class ShippingMissionStateAudit : MonoBehaviour
    {
        /// <summary>
        /// Switch for the full state audit. It is compared case-insensitively with each argument,
        /// so it must appear as its own token.
        /// </summary>
        private const string Argument = "-shippingMissionStateAudit";
        // Visual harness only. It captures the final nest target from a fixed play-camera
        // view and is not part of the release acceptance gate.
        private const string MidnightNestVisualProofArgument = "-midnightNestVisualProof";
        /// <summary>
        /// Optional flag whose next argument is the screenshot path. GetArgument resolves it to a
        /// full path, and without it the image goes under Application.persistentDataPath.
        /// </summary>
        private const string MidnightNestVisualProofOutputArgument = "-midnightNestVisualProofOutput";
        /// <summary>
        /// Scene loaded and reloaded for every phase. LoadGameplayScene treats a null load
        /// operation for this name as a failure.
        /// </summary>
        private const string SceneName = "CartoonDargonVerySmall";
        /// <summary>
        /// Save states checked by TryVerify: eggs untouched, all seven hatched but not housed, and
        /// all seven resident at their nest niches.
        /// </summary>
        private enum Phase { Unhatched, Hatched, Resident }

        /// <summary>
        /// True when either audit switch is present. Install uses it to decide whether anything
        /// runs, so a normal launch leaves saves alone.
        /// </summary>
        public static bool IsRequested
        {
            get
            {
                return System.Environment.GetCommandLineArgs().Any(delegate(string value)
                {
                    return string.Equals(value, Argument, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(value, MidnightNestVisualProofArgument, StringComparison.OrdinalIgnoreCase);
                });
            }
        }

        /// <summary>
        /// Narrower test for the visual-proof switch. It is read in Install to name the isolated
        /// namespace and in Start to choose the branch.
        /// </summary>
        private static bool IsMidnightNestVisualProofRequested
        {
            get
            {
                return System.Environment.GetCommandLineArgs().Any(delegate(string value)
                {
                    return string.Equals(
                        value,
                        MidnightNestVisualProofArgument,
                        StringComparison.OrdinalIgnoreCase);
                });
            }
        }

        /// <summary>
        /// BeforeSceneLoad runs this ahead of the first scene, so isolation and the wipe happen
        /// before any scene component reads save data.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            if (!IsRequested)
            {
                return;
            }

            // Isolation is entered before the wipe. Every exit path (success in Start, the end of
            // the visual proof, and Fail) clears progress again and then ends isolation, in that
            // same order.
            DradeRaSave.BeginIsolatedContractTest(
                IsMidnightNestVisualProofRequested
                    ? "MidnightNestVisualProof"
                    : "MissionState");
            DradeRaSave.ClearKnownProgress();
            // The runner is kept across scene loads because the audit reloads the scene many times
            // and the coroutine in Start must survive each one.
            var runner = new GameObject("ShippingMissionStateAudit");
            DontDestroyOnLoad(runner);
            runner.AddComponent<ShippingMissionStateAudit>();
        }

        /// <summary>
        /// Unity runs this as a coroutine on the runner. Order matters. The fresh-save egg check
        /// and cooking run first. The nest and Warm Meal step then writes its own mission keys and
        /// reloads. Progress is wiped and hatch keys are set for the hatched check. Only Rosie
        /// (order 1) is made resident for the welcome meal, and finally all seven are made
        /// resident.
        /// </summary>
        private IEnumerator Start()
        {
            // The first load happens even if the scene is already open, so every component starts
            // from the freshly wiped save.
            yield return LoadGameplayScene();
            // Fail sets enabled to false, so false here means the load itself failed and the
            // process is already quitting.
            if (!enabled)
            {
                yield break;
            }

            if (IsMidnightNestVisualProofRequested)
            {
                yield return PrepareMidnightNestVisualProof();
                yield break;
            }

            // TryVerify reports its own failure through Fail, so only the stop is needed here.
            if (!TryVerify(Phase.Unhatched))
            {
                yield break;
            }

            yield return VerifyFreshSaveCooking();
            if (!enabled)
            {
                yield break;
            }

            yield return VerifyWarmMealCompletionAndGaleFollow();
            if (!enabled)
            {
                yield break;
            }

            // Drops everything the cooking, nest and feeding steps saved, so the hatched phase
            // sees only the hatch flags written next.
            DradeRaSave.ClearKnownProgress();
            // Orders 0 through 6 match the seven egg controllers TryVerify requires. Each key is
            // the prefix with the order appended, for example the prefix followed by 3.
            for (int order = 0; order < 7; order++)
            {
                SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteHatchedKeyPrefix + order, 1);
            }

            yield return LoadGameplayScene();
            if (!enabled)
            {
                yield break;
            }

            if (!TryVerify(Phase.Hatched))
            {
                yield break;
            }

            // Only order 1 becomes resident, with all seven still hatched. That is the state
            // VerifyRosieWelcomeMealFromHearth expects to find.
            SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix + 1, 1);
            yield return LoadGameplayScene();
            if (!enabled)
            {
                yield break;
            }

            yield return VerifyRosieWelcomeMealFromHearth();
            if (!enabled)
            {
                yield break;
            }

            // Resident flags are added on top of the hatch flags from before, which are not
            // cleared. This matters because the Resident phase still requires IsHatched.
            for (int order = 0; order < 7; order++)
            {
                SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix + order, 1);
            }

            yield return LoadGameplayScene();
            if (!enabled)
            {
                yield break;
            }

            // A failed Resident check has already quit through Fail. On success, the isolated save
            // is wiped and closed before quitting with code 0.
            if (TryVerify(Phase.Resident))
            {
                DradeRaSave.ClearKnownProgress();
                DradeRaSave.EndIsolatedContractTest();
                // This tagged line is the success marker. The recoveries, phases and isolatedSave
                // values in it are fixed text, not counted.
                Debug.Log("SHIPPING_MISSION_STATE_AUDIT pass=True recoveries=7 phases=Unhatched,Hatched,Resident isolatedSave=True.");
                Application.Quit(0);
            }
        }

        /// <summary>
        /// Writes the save keys for Gale resident and midnight-nest active, then reloads and
        /// gathers all five nest materials. It then parks the player and a pinned main camera
        /// facing the final compass target, confirms the target is on screen, and captures a
        /// screenshot before quitting.
        /// </summary>
        private IEnumerator PrepareMidnightNestVisualProof()
        {
            // A video card's unsupported 4096x2160 mode can collapse a Screen.currentResolution
            // camera rect into a zero-width sliver. The separate full-resolution playtest gate
            // owns the 4K claim; this deliberate 1080p proof owns visual UI presence.
            Screen.SetResolution(1920, 1080, fullscreen: false);
            // Gale is the recovery controller with order 0, searched with inactive objects
            // included. SingleOrDefault gives null when none match and throws when more than one
            // does.
            DragonetteRecoveryController gale = UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None)
                .SingleOrDefault(item => item != null && item.RecoveryOrder == 0);
            if (gale == null || gale.Assignment == null)
            {
                Fail("Midnight nest visual proof could not find Gale's Haven assignment.");
                yield break;
            }

            // Here the resident key uses Gale's assigned niche index, not her recovery order.
            string residentPrefix = DradeRaSave.DragonetteResidentKeyPrefix;
            int nestIndex = gale.Assignment.NicheIndex;
            SyncedPlayerPrefs.SetInt(residentPrefix + nestIndex, 1);
            // Marks the find mission complete, and the nest mission accepted and active, so the
            // reload below starts with midnight-nest as the current mission.
            SyncedPlayerPrefs.SetInt(
                DradeRaSave.Key("DradeRa.Mission.Complete.gale-find"), 1);
            SyncedPlayerPrefs.SetInt(
                DradeRaSave.Key("DradeRa.Mission.Accepted.midnight-nest"), 1);
            SyncedPlayerPrefs.SetString(
                DradeRaSave.Key("DradeRa.Mission.Active"), "midnight-nest");
            yield return LoadGameplayScene();
            if (!enabled)
            {
                yield break;
            }

            // Gather through the normal save accessor rather than editing counters.
            for (int material = 0; material < 5; material++)
            {
                // Material indices 0 to 4 must each be accepted. The message counts from 1, so a
                // failure at index 4 reports material 5.
                if (!DradeRaSave.TryCollectGaleNestMaterial(material))
                {
                    Fail($"Midnight nest visual proof could not prepare material {material + 1}.");
                    yield break;
                }
            }

            // Nest visuals are refreshed after the save-level collection, and one frame passes
            // before the compass target is resolved.
            GaleNestVisual.RefreshAll();
            yield return null;
            // With all five materials collected, the compass target is expected to lie under a
            // GaleNestVisual. A missing player or target fails here.
            GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
            if (playerObject == null ||
                !MissionTimelineController.TryGetCompassTarget(out Transform finalTarget, out string targetLabel))
            {
                Fail("Midnight nest visual proof could not resolve the final Amethyst Nest compass target.");
                yield break;
            }

            GaleNestVisual nest = finalTarget.GetComponentInParent<GaleNestVisual>();
            Camera camera = Camera.main;
            if (nest == null || nest.NestAssetRenderer == null || camera == null)
            {
                Fail($"Midnight nest visual proof target '{HierarchyPath(finalTarget)}' is missing its nest, authored renderer, or camera identity.");
                yield break;
            }

            // The camera side is the flattened opposite of the haven's forward, or world back when
            // the nest has no parent. For example, forward (0,0.6,0.8) becomes (0,-0.6,-0.8), then
            // (0,0,-0.8), and normalizes to (0,0,-1). A haven facing straight up would leave a
            // zero vector.
            Transform haven = nest.transform.parent;
            Vector3 hubSide = haven == null ? Vector3.back : -haven.forward;
            hubSide.y = 0f;
            hubSide.Normalize();
            // The camera looks at a point 0.65 above the target from 7.5 out along hubSide and 3.2
            // up. With hubSide (0,0,-1) and the target at the origin, the camera sits at
            // (0,3.85,-7.5) looking at (0,0.65,0).
            Vector3 proofLookTarget = finalTarget.position + Vector3.up * 0.65f;
            Vector3 proofCameraPosition = proofLookTarget + hubSide * 7.5f + Vector3.up * 3.2f;

            // The player stands 2.2 out on the camera's side and 0.25 up, which puts it between
            // camera and nest, facing the nest.
            playerObject.transform.SetPositionAndRotation(
                finalTarget.position + hubSide * 2.2f + Vector3.up * 0.25f,
                Quaternion.LookRotation(-hubSide, Vector3.up));
            Rigidbody playerBody = playerObject.GetComponent<Rigidbody>();
            if (playerBody != null)
            {
                playerBody.linearVelocity = Vector3.zero;
                playerBody.angularVelocity = Vector3.zero;
            }

            // Pushes the direct transform edits into the physics scene before anything queries it.
            Physics.SyncTransforms();
            // Disable every camera script except the URP camera data so nothing else
            // moves the proof camera.
            MonoBehaviour[] cameraComponents = camera.GetComponents<MonoBehaviour>();
            foreach (MonoBehaviour component in cameraComponents)
            {
                if (component is UniversalAdditionalCameraData)
                {
                    continue;
                }
                component.enabled = false;
            }
            // Unparenting with worldPositionStays keeps the current world pose but stops a parent
            // rig from carrying the camera.
            camera.transform.SetParent(null, true);

            // The pose is reapplied every frame for 90 frames, so anything that still moves the
            // camera is overwritten each frame while the scene settles.
            for (int frame = 0; frame < 90; frame++)
            {
                camera.transform.position = proofCameraPosition;
                camera.transform.LookAt(proofLookTarget);
                yield return null;
            }
            // After end of frame the pose is set once more, so the viewport test and the capture
            // use exactly this view.
            yield return new WaitForEndOfFrame();
            camera.transform.position = proofCameraPosition;
            camera.transform.LookAt(proofLookTarget);

            // Viewport x and y run from 0 to 1 across the screen, and z is depth in front of the
            // camera. So (0.5,0.5,8.1) passes, while (1.1,0.4,6) or any z at or below 0 fails.
            Vector3 viewport = camera.WorldToViewportPoint(proofLookTarget);
            if (viewport.z <= 0f ||
                viewport.x < 0f || viewport.x > 1f ||
                viewport.y < 0f || viewport.y > 1f)
            {
                Fail($"Midnight nest visual proof target is outside the camera viewport: {viewport:F3}.");
                yield break;
            }

            // An explicit output argument wins. Otherwise a fixed file name under
            // persistentDataPath is used.
            string output = GetArgument(MidnightNestVisualProofOutputArgument);
            if (string.IsNullOrWhiteSpace(output))
            {
                output = Path.Combine(
                    Application.persistentDataPath,
                    "midnight-nest-visual-proof.png");
            }
            // CreateDirectory does nothing when the folder exists. Unity writes the capture at the
            // end of the frame, and the two-second real-time wait below gives it time before Quit.
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            ScreenCapture.CaptureScreenshot(output);
            Debug.Log(
                $"MIDNIGHT_NEST_VISUAL_PROOF pass=True label='{targetLabel}' " +
                $"finalTarget='{HierarchyPath(nest.transform)}' " +
                $"authoredRenderer='{HierarchyPath(nest.NestAssetRenderer.transform)}' " +
                $"generatedBundles={nest.VisibleBundleCount} viewport={viewport:F3} " +
                $"distance={Vector3.Distance(playerObject.transform.position, finalTarget.position):0.0}m " +
                $"materials={DradeRaSave.GaleNestMaterialCount}/5 " +
                $"delivered={DradeRaSave.IsGaleNestDelivered} screenshot='{output}' isolatedSave=True.");
            // Real-time wait, unaffected by whatever Time.timeScale currently is.
            yield return new WaitForSecondsRealtime(2f);
            DradeRaSave.ClearKnownProgress();
            DradeRaSave.EndIsolatedContractTest();
            Application.Quit(0);
        }

        /// <summary>
        /// Returns the argument after the first case-insensitive match of name, resolved against
        /// the current directory. The loop stops one short of the end, so a flag given last with no
        /// value yields empty. For example, the flag followed by shots/n.png returns the absolute
        /// path of shots/n.png.
        /// </summary>
        private static string GetArgument(string name)
        {
            string[] arguments = System.Environment.GetCommandLineArgs();
            for (int index = 0; index < arguments.Length - 1; index++)
            {
                if (string.Equals(arguments[index], name, StringComparison.OrdinalIgnoreCase))
                {
                    return Path.GetFullPath(arguments[index + 1]);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// With only Rosie (order 1) resident, one player cook at the early hearth must be spent on
        /// her arrival feed. One raw fish disappears, the cooked count ends where it started, and
        /// HasCompletedArrivalFeeds(1) becomes true.
        /// </summary>
        private IEnumerator VerifyRosieWelcomeMealFromHearth()
        {
            // One real-time second passes after the reload before objects are searched.
            yield return new WaitForSecondsRealtime(1f);
            // Inactive objects are excluded here, so Rosie and the hearth must both be active in
            // the reloaded scene.
            DragonetteCareController rosie = UnityEngine.Object.FindObjectsByType<DragonetteCareController>(
                    FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .SingleOrDefault(item => item != null && item.RecoveryOrder == 1);
            // The early hearth is the one fire flagged RequiresColdHearthLit. It must also be
            // unique, because SingleOrDefault throws on a second match.
            DragonetteCookingFire fire = UnityEngine.Object.FindObjectsByType<DragonetteCookingFire>(
                    FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .SingleOrDefault(item => item.RequiresColdHearthLit);
            if (rosie == null || fire == null || !rosie.GetComponent<DragonetteRecoveryController>().HasSavedResidence)
            {
                Fail("Rosie welcome-meal audit could not find the resident Rosie and early Haven hearth.");
                yield break;
            }

            // Lights the hearth and adds one guppy through the save API, so the cook has valid
            // input. The before-counts are read after the add, so the expected drop is from that
            // stock.
            DradeRaSave.MarkColdHearthLit();
            DradeRaSave.AddFishSpecies(FantasyFishSpecies.Guppy, 1);
            int rawBefore = DradeRaSave.FishInventory;
            int cookedBefore = DradeRaSave.CookedFishInventory;
            // Time scale is forced to 1 before the timed cook, so it does not inherit a value from
            // an earlier step.
            Time.timeScale = 1f;
            if (!fire.CookOneFish())
            {
                Fail("Rosie welcome-meal audit could not start a direct player cook.");
                yield break;
            }

            // The deadline uses realtimeSinceStartup, so eight seconds holds at any time scale.
            // The loop polls once per frame.
            float deadline = Time.realtimeSinceStartup + 8f;
            while (!DradeRaSave.HasCompletedArrivalFeeds(1)
                && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            // Checked again because the loop also ends on timeout.
            if (!DradeRaSave.HasCompletedArrivalFeeds(1))
            {
                Fail($"Rosie welcome meal did not finish within {8f:0.#} seconds.");
                yield break;
            }

            // Raw must drop by exactly one while cooked stays unchanged. For example, raw 1->0
            // with cooked 0->0 passes, and cooked 0->1 fails.
            if (!DradeRaSave.HasCompletedArrivalFeeds(1)
                || DradeRaSave.FishInventory != rawBefore - 1
                || DradeRaSave.CookedFishInventory != cookedBefore)
            {
                Fail($"Fresh Haven cooking did not welcome Rosie: arrival={DradeRaSave.GetArrivalFeedCount(1)}/1, raw={rawBefore}->{DradeRaSave.FishInventory}, cooked={cookedBefore}->{DradeRaSave.CookedFishInventory}.");
                yield break;
            }

            Debug.Log($"SHIPPING_MISSION_INTERACTION pass=True action=RosieWelcomeMeal arrival={DradeRaSave.GetArrivalFeedCount(1)}/1 raw={rawBefore}->{DradeRaSave.FishInventory} cooked={cookedBefore}->{DradeRaSave.CookedFishInventory}.");
        }

        /// <summary>
        /// Exactly one early hearth must exist, be active, and be reachable near its cooking
        /// anchor. Once lit, it must accept one clownfish, finish within eight real seconds, and
        /// move exactly one fish from raw to cooked.
        /// </summary>
        private IEnumerator VerifyFreshSaveCooking()
        {
            DragonetteCookingFire[] requiredFires = UnityEngine.Object.FindObjectsByType<DragonetteCookingFire>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(item => item != null && item.RequiresColdHearthLit)
                .ToArray();
            // Inactive fires are included, so a disabled duplicate still counts. Zero or two
            // matches fail.
            if (requiredFires.Length != 1)
            {
                Fail($"Fresh save requires exactly one early cooking fire; found {requiredFires.Length}.");
                yield break;
            }

            DragonetteCookingFire fire = requiredFires[0];
            if (!fire.isActiveAndEnabled)
            {
                Fail($"Fresh-save cooking fire '{HierarchyPath(fire.transform)}' is inactive.");
                yield break;
            }
            if (GameObject.FindGameObjectWithTag("Player") == null)
            {
                Fail("Fresh-save cooking audit could not find the tagged player.");
                yield break;
            }

            // Uses the cooking anchor when set, otherwise the fire's own position.
            Vector3 cooking = fire.CookingVisualAnchor == null
                ? fire.transform.position
                : fire.CookingVisualAnchor.position;
            // The probe sits along +x at one unit or half the interaction distance, whichever is
            // smaller. A distance of 1.5 probes 0.75 away, and a distance of 4 probes 1.0 away.
            Vector3 reachableProbe = cooking + Vector3.right
                * Mathf.Min(1f, fire.InteractionDistance * 0.5f);
            if (!fire.CanInteractFrom(reachableProbe))
            {
                Fail(
                    $"Fresh-save cooking fire has no reachable interaction surface near its cooking anchor at {cooking}.");
                yield break;
            }

            // Normal play runs at unit time scale; establish that here rather than
            // inheriting whatever an earlier step left behind.
            Time.timeScale = 1f;
            DradeRaSave.MarkColdHearthLit();
            DradeRaSave.AddFishSpecies(FantasyFishSpecies.Clownfish, 1);
            int rawBefore = DradeRaSave.FishInventory;
            int cookedBefore = DradeRaSave.CookedFishInventory;
            if (!fire.CookOneFish())
            {
                Fail($"Fresh-save cooking fire refused valid input: lit={DradeRaSave.IsColdHearthLit}, raw={rawBefore}.");
                yield break;
            }

            float deadline = Time.realtimeSinceStartup + 8f;
            // IsCooking clears when the cook ends. A timeout leaves it true, and that is caught
            // below.
            while (fire.IsCooking && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            if (fire.IsCooking)
            {
                Fail($"Fresh-save cooking did not finish within {8f:0.#} seconds.");
                yield break;
            }
            // Exactly one raw fish spent and one cooked fish gained, for example raw 1->0 and
            // cooked 0->1. Any other pair fails.
            if (DradeRaSave.FishInventory != rawBefore - 1 ||
                DradeRaSave.CookedFishInventory != cookedBefore + 1)
            {
                Fail($"Fresh-save cooking inventory transaction failed: raw {rawBefore}->{DradeRaSave.FishInventory}, cooked {cookedBefore}->{DradeRaSave.CookedFishInventory}.");
                yield break;
            }
            Debug.Log($"SHIPPING_MISSION_INTERACTION pass=True action=CookFish fire='{HierarchyPath(fire.transform)}' raw={rawBefore}->{DradeRaSave.FishInventory} cooked={cookedBefore}->{DradeRaSave.CookedFishInventory}.");
        }

        /// <summary>
        /// Restores the midnight-nest mission and walks the compass through five distinct materials
        /// and the final nest. Then it cooks and feeds Gale five times, invites her, and bounds her
        /// tree-descent speed. Last, it drives the player along a surveyed course to show she
        /// follows by walking rather than by catch-up teleport.
        /// </summary>
        private IEnumerator VerifyWarmMealCompletionAndGaleFollow()
        {
            // This deliberately uses the actual Amethyst Nest compass contract without making
            // Gale a physics passenger. The scene remains real and loaded; only the ephemeral
            // follow destination and Gale's disposable position are fixture controls.
            DragonetteRecoveryController gale = UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None)
                .SingleOrDefault(item => item != null && item.RecoveryOrder == 0);
            if (gale == null || gale.Assignment == null)
            {
                Fail("Warm Meal audit could not find Gale's resident assignment.");
                yield break;
            }

            // Same save keys as the visual proof, written before the reload so the mission
            // timeline restores from them.
            int nestIndex = gale.Assignment.NicheIndex;
            SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix + nestIndex, 1);
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Complete.gale-find"), 1);
            SyncedPlayerPrefs.SetInt(
                DradeRaSave.Key("DradeRa.Mission.Accepted.midnight-nest"),
                1);
            SyncedPlayerPrefs.SetString(
                DradeRaSave.Key("DradeRa.Mission.Active"),
                "midnight-nest");
            yield return LoadGameplayScene();
            if (!enabled)
            {
                yield break;
            }
            // After the reload, midnight-nest must be accepted and not yet complete.
            if (!MissionTimelineController.IsAccepted("midnight-nest") ||
                MissionTimelineController.IsComplete("midnight-nest"))
            {
                Fail("Midnight's nest audit did not restore the newly accepted mission after Find Gale.");
                yield break;
            }

            GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
            // Material indices collected so far. Add returns false on a repeat, which catches a
            // compass that fails to move on.
            HashSet<int> gatheredMaterials = new HashSet<int>();
            for (int material = 0; material < 5; material++)
            {
                if (playerObject == null ||
                    !MissionTimelineController.TryGetCompassTarget(out Transform materialTarget,
                        out string materialLabel))
                {
                    Fail($"Midnight's nest audit has no compass target for material {material + 1}/5.");
                    yield break;
                }

                GaleNestMaterialPickup pickup =
                    materialTarget.GetComponentInParent<GaleNestMaterialPickup>();
                // A missing pickup, one already collected, or an index seen before all fail. The
                // message prints -1 when no pickup was found.
                if (pickup == null || pickup.IsCollected || !gatheredMaterials.Add(pickup.MaterialIndex))
                {
                    Fail(
                        $"Midnight's nest compass did not advance to a distinct uncollected material: label='{materialLabel}', target='{materialTarget.name}', materialIndex={pickup?.MaterialIndex ?? -1}.");
                    yield break;
                }

                // The player is moved one unit along +x from the pickup, and one frame passes so
                // the move is seen before Collect.
                RelocateAuditBody(
                    playerObject.transform,
                    pickup.transform.position + Vector3.right);
                yield return null;
                if (!pickup.Collect())
                {
                    Fail($"Midnight's nest audit could not collect compass target '{materialLabel}' ({material + 1}/5).");
                    yield break;
                }
                yield return null;
            }

            Transform finalTarget = null;
            string finalLabel = string.Empty;
            // Before delivery, the compass must still name a target. The locals start as null and
            // empty because a delivered nest short-circuits before the out arguments are written.
            if (DradeRaSave.IsGaleNestDelivered ||
                !MissionTimelineController.TryGetCompassTarget(out finalTarget, out finalLabel))
            {
                Fail($"Midnight's nest materials should route back to the Amethyst Nest placement before delivery: delivered={DradeRaSave.IsGaleNestDelivered}, target='{finalTarget}', label='{finalLabel}'.");
                yield break;
            }
            GaleNestVisual centralNest =
                finalTarget.GetComponentInParent<GaleNestVisual>();
            // The target must sit under a GaleNestVisual with its authored renderer. The label
            // must contain Amethyst Nest, in any case.
            if (centralNest == null ||
                centralNest.NestAssetRenderer == null ||
                !finalLabel.Contains("Amethyst Nest", StringComparison.OrdinalIgnoreCase))
            {
                Fail($"Midnight's final compass target is not the authored Amethyst Nest: label='{finalLabel}', target='{HierarchyPath(finalTarget)}', renderer='{centralNest?.NestAssetRenderer}'.");
                yield break;
            }

            RelocateAuditBody(
                playerObject.transform,
                centralNest.transform.position + Vector3.right);
            yield return null;
            // TryLineNest performs the delivery. One frame is yielded before the delivered flag
            // and mission completion are read.
            if (!centralNest.TryLineNest())
            {
                Fail("Midnight's nest audit could not place the authored Amethyst Nest after collecting all materials.");
                yield break;
            }
            yield return null;
            if (!DradeRaSave.IsGaleNestDelivered ||
                !MissionTimelineController.IsComplete("midnight-nest"))
            {
                Fail($"Midnight's nest did not complete after delivery: delivered={DradeRaSave.IsGaleNestDelivered}, missionComplete={MissionTimelineController.IsComplete("midnight-nest")}.");
                yield break;
            }
            Debug.Log($"SHIPPING_MISSION_INTERACTION pass=True mission=midnight-nest materials={DradeRaSave.GaleNestMaterialCount}/5 delivered={DradeRaSave.IsGaleNestDelivered} finalTarget='{HierarchyPath(centralNest.transform)}' assetRenderer='{HierarchyPath(centralNest.NestAssetRenderer.transform)}'.");

            Time.timeScale = 1f;
            // The audit accepts Gale Care directly and adds the raw fish needed for the
            // feeds beyond the meal already cooked above.
            SyncedPlayerPrefs.SetInt(
                DradeRaSave.Key("DradeRa.Mission.Accepted.gale-care"),
                1);
            // The feed loop cooks only when cooked stock is zero. With one cooked clownfish left
            // from the fresh-save cook, five feeds take that fish plus four cooks from these four
            // guppies.
            DradeRaSave.AddFishSpecies(FantasyFishSpecies.Guppy, 4);
            yield return null;

            // Gale, her growth component and the hearth are searched again, active objects only,
            // since this method reloaded the scene.
            gale = UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(
                    FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .SingleOrDefault(item => item != null && item.RecoveryOrder == 0);
            DragonetteGrowthController growth = gale?.GetComponent<DragonetteGrowthController>();
            DragonetteCookingFire fire = UnityEngine.Object.FindObjectsByType<DragonetteCookingFire>(
                    FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .SingleOrDefault(item => item.RequiresColdHearthLit);
            playerObject = GameObject.FindGameObjectWithTag("Player");
            // IsResidentAtHaven must hold, as set by the resident key written above.
            if (gale == null || growth == null || fire == null || playerObject == null || !gale.IsResidentAtHaven)
            {
                Fail("Warm Meal audit did not restore an interactive resident Gale, player, and early hearth.");
                yield break;
            }

            // Each pass cooks only when cooked stock is empty and waits for that cook. It then
            // moves the player beside Gale and feeds once.
            for (int feed = 0; feed < 5; feed++)
            {
                if (DradeRaSave.CookedFishInventory == 0)
                {
                    // The hearth action deliberately holds the player in front of the fire for
                    // its visible cook; wait for that stateful action rather than teleporting
                    // the player away and leaving the action with a stale identity.
                    if (!fire.CookOneFish())
                    {
                        Fail($"Warm Meal audit could not start repeat cook {feed + 1}/5.");
                        yield break;
                    }
                    // Each repeat cook gets its own eight-second real-time deadline.
                    float cookingDeadline = Time.realtimeSinceStartup + 8f;
                    while (fire.IsCooking && Time.realtimeSinceStartup < cookingDeadline)
                    {
                        yield return null;
                    }
                    if (fire.IsCooking)
                    {
                        Fail($"Warm Meal audit repeat cook {feed + 1} did not finish.");
                        yield break;
                    }
                }

                // After cooking, the resident companion may be anywhere within its local anchor.
                // Match the physical prompt contract without asking the untraversable passenger
                // to route through the trunk obstruction inside a timing assertion.
                RelocateAuditBody(playerObject.transform, gale.transform.position + Vector3.right);
                yield return null;
                // TryFeed must succeed on every pass. A failure prints the cooked count and Gale's
                // state.
                if (!growth.TryFeed())
                {
                    Fail($"Warm Meal audit Gale refused valid cooked feed {feed + 1}/5; cooked={DradeRaSave.CookedFishInventory}, state={gale.State}.");
                    yield break;
                }
                yield return null;
            }

            // Exactly five feeds must be recorded, Gale must be a hatchling, and gale-care must be
            // complete.
            if (DradeRaSave.GaleFeedCount != 5 ||
                !DradeRaSave.IsGaleHatchling || !MissionTimelineController.IsComplete("gale-care"))
            {
                Fail($"Warm Meal did not complete after five feeds: feeds={DradeRaSave.GaleFeedCount}, hatchling={DradeRaSave.IsGaleHatchling}, missionComplete={MissionTimelineController.IsComplete("gale-care")}.");
                yield break;
            }

            Time.timeScale = 1f;
            yield return null;

            // Gale's fifth feed starts her visible offscreen descent from the hatchling
            // crown. Exercise the actual player-presence contract only after that ordinary
            // core-to-nest traversal has settled.
            float growthTraversalDeadline = Time.realtimeSinceStartup + 8f;
            while (gale.IsTreeTraversalActive && Time.realtimeSinceStartup < growthTraversalDeadline)
            {
                // Prevent an ambient low frame rate from turning the bounded audit clock into
                // an exit timeout while the real traversal controller is still settling.
                Time.timeScale = 1f;
                yield return null;
            }
            if (gale.IsTreeTraversalActive)
            {
                Fail("Gale's post-growth traversal did not finish before the invitation fixture.");
                yield break;
            }

            // The player fixture moved away during feeding. Re-establish the actual settled
            // invitation proximity before reading the new HUD prompt, whose presentation also
            // reaches the hatchling witness through the narrator key/fallback path.
            gale.transform.SetPositionAndRotation(
                gale.Assignment.Niche.position,
                gale.Assignment.Niche.rotation);
            // RelocateAuditBody repeats the niche position, so Gale's rigidbody and the physics
            // scene match her transform.
            RelocateAuditBody(gale.transform, gale.Assignment.Niche.position);
            // Invokes the non-public AcceptCurrentPositionAsAuthorizedRelocation on Gale by
            // reflection, right after the move to her niche. GetMethod returns null if that method
            // is renamed, and Invoke then throws.
            typeof(DragonetteRecoveryController)
                .GetMethod("AcceptCurrentPositionAsAuthorizedRelocation",
                    BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(gale, null);
            Rigidbody galeBody = gale.GetComponent<Rigidbody>();
            if (galeBody != null)
            {
                galeBody.linearVelocity = Vector3.zero;
                galeBody.angularVelocity = Vector3.zero;
            }
            // TrySelectFromHud is the invitation. Her descent from the tree is measured below.
            if (!gale.TrySelectFromHud())
            {
                Fail("Gale could not be invited after completing Warm Meal.");
                yield break;
            }

            // Baselines for the descent-speed check. The visual height is the active stage
            // visual's y, or the root's when there is no visual.
            float previousRootY = gale.transform.position.y;
            DragonetteLifeStageVisuals stageDuringTraversal =
                gale.GetComponent<DragonetteLifeStageVisuals>();
            float previousVisualY = stageDuringTraversal != null && stageDuringTraversal.ActiveVisual != null
                ? stageDuringTraversal.ActiveVisual.transform.position.y
                : previousRootY;
            float maximumRootVerticalSpeed = 0f;
            float maximumVisualVerticalSpeed = 0f;
            float traversalDeadline = Time.realtimeSinceStartup + 8f;
            while (gale.IsTreeTraversalActive && Time.realtimeSinceStartup < traversalDeadline)
            {
                yield return new WaitForEndOfFrame();
                // Speed is height change over deltaTime, floored at 0.0001 to avoid dividing by
                // zero. A 0.05 drop in a 0.016 frame gives 3.125, under the 3.5 limit.
                float frame = Mathf.Max(Time.deltaTime, 0.0001f);
                maximumRootVerticalSpeed = Mathf.Max(
                    maximumRootVerticalSpeed,
                    Mathf.Abs(gale.transform.position.y - previousRootY) / frame);
                previousRootY = gale.transform.position.y;
                // With no active visual, this falls back to the root height just stored.
                float visualY = stageDuringTraversal != null && stageDuringTraversal.ActiveVisual != null
                    ? stageDuringTraversal.ActiveVisual.transform.position.y
                    : previousRootY;
                maximumVisualVerticalSpeed = Mathf.Max(
                    maximumVisualVerticalSpeed,
                    Mathf.Abs(visualY - previousVisualY) / frame);
                previousVisualY = visualY;
            }

            // Measure through the whole terminal tip-back transaction. The ordinary
            // traversal owner settles the growth offset first; a later gap must not
            // vacuously disable the vertical-speed assertion.
            yield return new WaitForEndOfFrame();
            // One extra end-of-frame sample after the loop exits, using the same speed formula.
            float finalFrame = Mathf.Max(Time.deltaTime, 0.0001f);
            maximumRootVerticalSpeed = Mathf.Max(
                maximumRootVerticalSpeed,
                Mathf.Abs(gale.transform.position.y - previousRootY) / finalFrame);
            float finalVisualY = stageDuringTraversal != null && stageDuringTraversal.ActiveVisual != null
                ? stageDuringTraversal.ActiveVisual.transform.position.y
                : gale.transform.position.y;
            maximumVisualVerticalSpeed = Mathf.Max(
                maximumVisualVerticalSpeed,
                Mathf.Abs(finalVisualY - previousVisualY) / finalFrame);

            // Follow must be live: traversal finished, the following flag set, and FollowMyLeader
            // present, enabled and attached.
            FollowMyLeader follower = gale.GetComponent<FollowMyLeader>();
            if (gale.IsTreeTraversalActive ||
                !gale.IsFollowingPlayer ||
                follower == null ||
                !follower.enabled ||
                !follower.attached)
            {
                Fail($"Invited Gale did not enter active follow mode: state={gale.State}, traversal={gale.IsTreeTraversalActive}, followerEnabled={follower != null && follower.enabled}, attached={follower != null && follower.attached}.");
                yield break;
            }
            // Either peak above 3.5 fails. deltaTime is scaled time, so these are speeds per
            // scaled second.
            if (maximumRootVerticalSpeed > 3.5f ||
                maximumVisualVerticalSpeed > 3.5f)
            {
                Fail($"Gale's visible tree descent exceeded the locomotion speed contract: rootVerticalSpeed={maximumRootVerticalSpeed:0.00}m/s, visualVerticalSpeed={maximumVisualVerticalSpeed:0.00}m/s.");
                yield break;
            }

            // Move only the player fixture, then let the real follower integrate Gale's
            // body. A movement transaction remains conspicuously outside the accepted
            // tolerance; an idle settled visual does not satisfy this assertion.
            Vector3 journeyStart = gale.transform.position;
            // Surveys a straight walkable line outward from Gale's current position. The player is
            // placed at the course's 16th sample, 8 units out, to pull her into motion.
            if (!TryChooseAuditFollowCourse(
                    follower,
                    journeyStart,
                    out Vector3 courseStart,
                    out Vector3 courseEnd,
                    out float rootLift))
            {
                Fail($"Physical Gale follow audit has no clear supported course from the actual tree exit {journeyStart:F3}.");
                yield break;
            }
            RelocateAuditBody(playerObject.transform, courseStart);
            DragonetteLifeStageVisuals stageVisuals =
                gale.GetComponent<DragonetteLifeStageVisuals>();
            HatchlingLocomotionAnimator locomotion = stageVisuals == null ||
                    stageVisuals.ActiveVisual == null
                ? null
                : stageVisuals.ActiveVisual.GetComponentInChildren<HatchlingLocomotionAnimator>(false);
            // Allows up to three real seconds for Gale to move at least 0.2 horizontally and for
            // the hatchling locomotion animator to report animated movement.
            float movementDeadline = Time.realtimeSinceStartup + 3f;
            while ((PlanarDistanceFrom(journeyStart, gale.transform.position) < 0.2f ||
                    locomotion == null ||
                    !locomotion.IsMovementAnimated)
                && Time.realtimeSinceStartup < movementDeadline)
            {
                yield return new WaitForEndOfFrame();
            }
            float movement = PlanarDistanceFrom(journeyStart, gale.transform.position);
            if (movement < 0.2f || locomotion == null || !locomotion.IsMovementAnimated)
            {
                Fail($"Invited Gale did not produce a rendered stride within three seconds; movement={movement:0.000}m, " +
                     $"start={journeyStart:F3}, current={gale.transform.position:F3}, player={playerObject.transform.position:F3}, " +
                     $"driver={locomotion != null}, animated={locomotion != null && locomotion.IsMovementAnimated}, " +
                     $"state={gale.State}, treeTraversal={gale.IsTreeTraversalActive}, attached={follower.attached}, " +
                     $"catchUp={follower.IsCatchUpMode}, timeScale={Time.timeScale:0.00}.");
                yield break;
            }

            Debug.Log(
                $"SHIPPING_FOLLOW_COURSE exit={journeyStart:F4} " +
                $"surveyedStart={courseStart:F4} settledStart={playerObject.transform.position:F4} " +
                $"end={courseEnd:F4} rootLift={rootLift:F4}");
            // The route runs from where the player actually settled to the surveyed end, not from
            // the surveyed start.
            Vector3 routeStart = playerObject.transform.position;
            Vector3 routeEnd = courseEnd;

            WowDragonController playerController = playerObject.GetComponent<WowDragonController>();
            Rigidbody playerBody = playerObject.GetComponent<Rigidbody>();
            // The controller's enabled state and the body's kinematic flag are saved for the
            // finally block. The teleport revision is the baseline for spotting a catch-up
            // relocation.
            bool controllerEnabled = playerController.enabled;
            bool wasKinematic = playerBody.isKinematic;
            int relocationRevision = follower.TeleportRecoveryRevision;
            Vector3 previousPosition = gale.transform.position;
            float physicalTravel = 0f;
            float maximumStep = 0f;
            // Looked up by name among public properties. If it is renamed, targetSpeed is null and
            // the first SetValue throws.
            PropertyInfo targetSpeed = typeof(WowDragonController)
                .GetProperty("CurrentTargetSpeed");
            // Route progress uses scaled Time.time over six seconds, while the overall limit is
            // eighteen real seconds. Three seconds in, the planned point is halfway along.
            float began = Time.time;
            float routeSeconds = 6f;
            float recoveryDeadline = Time.realtimeSinceStartup + 18f;
            try
            {
                // Stop controller-owned gravity so the disposable fixture follows an authored
                // supported course rather than discovering a new cave or valley floor mid-audit.
                playerController.enabled = false;
                playerBody.isKinematic = true;
                // Each iteration moves the player along the route, snapped to the ground, yields a
                // frame, and measures Gale's horizontal step.
                do
                {
                    float progress = Mathf.Clamp01((Time.time - began) / routeSeconds);
                    Vector3 plannedPoint = Vector3.Lerp(routeStart, routeEnd, progress);
                    if (!TryAuditGround(plannedPoint, out RaycastHit routeGround))
                    {
                        RaycastHit[] rejected = Physics.RaycastAll(
                            plannedPoint + Vector3.up * 2f,
                            Vector3.down,
                            4f,
                            Physics.DefaultRaycastLayers,
                            QueryTriggerInteraction.Ignore);
                        string describe = string.Join(";", rejected.Select(
                            hit => $"{hit.collider.name} point={hit.point:F4} normal={hit.normal:F4} character={CharacterCollisionPolicy.IsCharacterCollider(hit.collider)}"));
                        Fail($"Physical Gale follow route lost its surveyed floor: point={plannedPoint:F4} start={routeStart:F4} end={routeEnd:F4} rootLift={rootLift:F4} progress={progress:F4} hits={describe}");
                        yield break;
                    }
                    // Player height is the ground under the point plus the rootLift measured at
                    // the tree exit. Ground at 4.0 with lift 0.3 puts the player at 4.3.
                    plannedPoint.y = routeGround.point.y + rootLift;
                    RelocateAuditBody(playerObject.transform, plannedPoint);
                    // Report a walking target speed while the route advances and none once
                    // the fixture has reached its end.
                    targetSpeed.SetValue(
                        playerController,
                        progress < 1f ? 2f : 0f);
                    yield return null;
                    // Only horizontal motion counts, so climbing or dropping does not add travel.
                    float step = Vector3.ProjectOnPlane(
                        gale.transform.position - previousPosition,
                        Vector3.up).magnitude;
                    maximumStep = Mathf.Max(maximumStep, step);
                    physicalTravel += step;
                    previousPosition = gale.transform.position;
                    // A changed teleport revision, or a single-frame step above 0.75, counts as
                    // relocation rather than walking.
                    if (follower.TeleportRecoveryRevision != relocationRevision || step > 0.75f)
                    {
                        Fail($"Physical Gale catch-up relocated: revisions={relocationRevision}->{follower.TeleportRecoveryRevision} maximumStep={maximumStep:F3}m.");
                        yield break;
                    }
                    // Exits only after the full six seconds, with Gale within 6 horizontally and
                    // at least 8 travelled. Otherwise the player stays parked at the end until the
                    // real-time deadline.
                    if (Time.time - began >= routeSeconds &&
                        PlanarDistance(gale.transform, playerObject.transform) <= 6f &&
                        physicalTravel >= 8f)
                    {
                        break;
                    }
                }
                while (Time.realtimeSinceStartup < recoveryDeadline);
            }
            finally
            {
                // The finally block also runs on the yield break paths inside the loop, so speed,
                // the kinematic flag and the controller state are restored on every exit.
                targetSpeed.SetValue(playerController, 0f);
                playerBody.isKinematic = wasKinematic;
                playerController.enabled = controllerEnabled;
            }

            // The loop can also end on the real-time deadline, so travel, revision and step are
            // checked again here.
            float separation = PlanarDistance(gale.transform, playerObject.transform);
            if (physicalTravel < 8f ||
                follower.TeleportRecoveryRevision != relocationRevision ||
                maximumStep > 0.75f)
            {
                Fail($"Gale did not physically catch up: travel={physicalTravel:F2}m maximumStep={maximumStep:F3}m revisions={relocationRevision}->{follower.TeleportRecoveryRevision}.");
                yield break;
            }
            // Counts enabled renderers not forced off, and enabled animators with a controller,
            // among the stage visual's active children only.
            Renderer[] visibleRenderers = stageVisuals == null || stageVisuals.ActiveVisual == null
                ? Array.Empty<Renderer>()
                : stageVisuals.ActiveVisual.GetComponentsInChildren<Renderer>(false)
                    .Where(item => item != null && item.enabled && !item.forceRenderingOff)
                    .ToArray();
            Animator[] activeAnimators = stageVisuals == null || stageVisuals.ActiveVisual == null
                ? Array.Empty<Animator>()
                : stageVisuals.ActiveVisual.GetComponentsInChildren<Animator>(false)
                    .Where(item => item != null && item.enabled && item.runtimeAnimatorController != null)
                    .ToArray();
            // Convergence within 6 horizontally plus at least one visible renderer, one active
            // animator and a locomotion driver are all required.
            if (separation > 6f || visibleRenderers.Length == 0 || activeAnimators.Length == 0 || locomotion == null)
            {
                Fail($"Invited Gale did not physically converge as a live animated companion after supported travel: separation={separation:0.00}m, companion={gale.transform.position:F3}, player={playerObject.transform.position:F3}, visibleRenderers={visibleRenderers.Length}, activeAnimators={activeAnimators.Length}, locomotion={locomotion != null}.");
                yield break;
            }

            Debug.Log($"SHIPPING_MISSION_INTERACTION pass=True mission=gale-care cooks=5 feeds={DradeRaSave.GaleFeedCount} followMovement={movement:0.00}m physicalTravel={physicalTravel:0.00}m maximumStep={maximumStep:0.000}m relocationDelta={follower.TeleportRecoveryRevision - relocationRevision} physicalTravelSeparation={separation:0.00}m visibleRenderers={visibleRenderers.Length} activeAnimators={activeAnimators.Length} locomotion={locomotion.IsMovementAnimated} rootVerticalSpeed={maximumRootVerticalSpeed:0.00}m/s visualVerticalSpeed={maximumVisualVerticalSpeed:0.00}m/s.");
        }

        /// <summary>
        /// Tries eight horizontal directions in order for a 20-unit course of 40 steps of 0.5. Each
        /// step needs ground within 0.35 of the previous foot height, acceptance by the follower's
        /// walking-step resolver, and no horizontal push from the hearth's resident step. The first
        /// direction that passes every step and HasClearJourneyRoute wins. On failure the positions
        /// stay at the exit.
        /// </summary>
        private static bool TryChooseAuditFollowCourse(
            FollowMyLeader follower,
            Vector3 exit,
            out Vector3 playerStart,
            out Vector3 end,
            out float rootLift)
        {
            end = exit;
            playerStart = exit;
            rootLift = 0f;

            if (!TryAuditGround(exit, out RaycastHit exitGround))
            {
                return false;
            }
            // rootLift is how far the root sits above its ground. Exit y 5.3 over ground at 5.0
            // gives 0.3, which then places every course point.
            rootLift = exit.y - exitGround.point.y;

            Vector3[] directions =
            {
                Vector3.back,
                Vector3.left,
                Vector3.right,
                Vector3.forward,
                new Vector3(1f, 0f, -1f).normalized,
                new Vector3(-1f, 0f, -1f).normalized,
                new Vector3(1f, 0f, 1f).normalized,
                new Vector3(-1f, 0f, 1f).normalized,
            };

            foreach (Vector3 direction in directions)
            {
                bool supported = true;
                float previousFootY = exit.y;
                Vector3 previousPoint = exit;
                Vector3 candidate = exit;
                Vector3 candidateStart = exit;
                for (int step = 1; step <= 40; step++)
                {
                    Vector3 horizontal = exit + direction * (step * 0.5f);
                    // A step is rejected without ground or on a height jump. A previous foot at
                    // 5.3 with new ground at 5.5 plus lift 0.3 is 5.8, off by 0.5, so that
                    // direction is dropped.
                    if (!TryAuditGround(horizontal, out RaycastHit ground) ||
                        Mathf.Abs(ground.point.y + rootLift - previousFootY) > 0.35f)
                    {
                        supported = false;
                        break;
                    }
                    candidate = new Vector3(horizontal.x, ground.point.y + rootLift, horizontal.z);

                    // Validate the exact segment the controller will take. Mesh/collider
                    // corners can otherwise cross a narrow low-clearance opening between
                    // two supported samples.
                    Vector3 pathAdjustment =
                        DragonetteCookingFire.ResolveResidentStep(previousPoint, candidate);
                    RaycastHit followerHit;
                    bool acceptedByFollow = follower.TryResolveWalkingStep(
                        previousPoint,
                        candidate,
                        out followerHit);
                    // The hearth resolver must leave the candidate's horizontal position unchanged
                    // to within 0.01 (0.0001 squared). Vertical changes are ignored.
                    if (!acceptedByFollow ||
                        Vector3.ProjectOnPlane(pathAdjustment - candidate, Vector3.up).sqrMagnitude > 0.0001f)
                    {
                        Debug.Log(
                            $"SHIPPING_FOLLOW_COURSE_REJECT direction={direction:F3} point={candidate:F3} footing={acceptedByFollow} fireAdjustment={Vector3.Distance(pathAdjustment, candidate):F3}");
                        supported = false;
                        break;
                    }

                    previousFootY = candidate.y;
                    previousPoint = candidate;
                    // Step 16 is 8 units from the exit and becomes the player's starting point.
                    if (step == 16)
                    {
                        candidateStart = candidate;
                    }
                }

                // candidate is now the 40th sample, 20 units out, and is checked for a clear
                // journey from the follower.
                if (supported && follower.HasClearJourneyRoute(candidate))
                {
                    playerStart = candidateStart;
                    end = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Casts 4 down from 2 above the point, so hits span 2 above to 2 below. Nearest first, it
        /// returns the first non-character hit whose surface is within 34 degrees of level and
        /// within 1 vertically of the point.
        /// </summary>
        private static bool TryAuditGround(Vector3 point, out RaycastHit ground)
        {
            foreach (RaycastHit hit in Physics.RaycastAll(
                         point + Vector3.up * 2f,
                         Vector3.down,
                         4f,
                         Physics.DefaultRaycastLayers,
                         QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (hit.collider == null || CharacterCollisionPolicy.IsCharacterCollider(hit.collider))
                {
                    continue;
                }
                // cos 34 degrees is about 0.829, so a normal with y 0.8 is too steep and one with
                // y 0.9 passes.
                if (hit.normal.y >= Mathf.Cos(34f * Mathf.Deg2Rad) &&
                    Mathf.Abs(hit.point.y - point.y) <= 1f)
                {
                    ground = hit;
                    return true;
                }
            }
            ground = default;
            return false;
        }

        /// <summary>
        /// Distance in the XZ plane, ignoring height. (0,5,0) to (3,0,4) gives 5.
        /// </summary>
        private static float PlanarDistanceFrom(Vector3 first, Vector3 second)
        {
            return Vector2.Distance(
                new Vector2(first.x, first.z),
                new Vector2(second.x, second.z));
        }

        /// <summary>
        /// Same XZ distance, read from two transforms' world positions.
        /// </summary>
        private static float PlanarDistance(Transform first, Transform second)
        {
            return Vector2.Distance(
                new Vector2(first.position.x, first.position.z),
                new Vector2(second.position.x, second.position.z));
        }

        /// <summary>
        /// Loads the scene in Single mode whether or not it is already active, waits for
        /// completion, then lets four more frames pass.
        /// </summary>
        private IEnumerator LoadGameplayScene()
        {
            // The same scene is deliberately reloaded in one process so its initializers
            // run again for each save state.
            AsyncOperation operation;
            if (SceneManager.GetActiveScene().name != SceneName)
            {
                operation = SceneManager.LoadSceneAsync(SceneName, LoadSceneMode.Single);
                if (operation == null)
                {
                    Fail("Could not load the shipping gameplay scene.");
                    yield break;
                }
            }
            else
            {
                operation = SceneManager.LoadSceneAsync(SceneName, LoadSceneMode.Single);
                if (operation == null)
                {
                    Fail("Could not reload the shipping gameplay scene.");
                    yield break;
                }
            }
            while (!operation.isDone) yield return null;
            // The extra frames let the new scene's components run Start and their first updates
            // before the caller inspects them.
            for (int frame = 0; frame < 4; frame++) yield return null;
        }

        /// <summary>
        /// Any exception from the count, the order mapping or the per-egg checks becomes one Fail,
        /// prefixed with the phase name. Returns true only when all seven eggs pass.
        /// </summary>
        private bool TryVerify(Phase phase)
        {
            try
            {
                DragonetteEggHatchingController[] controllers = UnityEngine.Object.FindObjectsByType<DragonetteEggHatchingController>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                if (controllers.Length != 7)
                {
                    throw new InvalidOperationException($"Expected seven egg controllers, found {controllers.Length}.");
                }
                // Collects each controller's dragonette order, using -1 when there is none, and
                // sorts them. The result must equal 0 to 6 exactly, which rejects duplicates, gaps
                // and unpaired eggs, so {0,1,2,3,3,5,6} fails.
                int[] orders = controllers.Select(delegate(DragonetteEggHatchingController item) { return item.Dragonette == null ? -1 : item.Dragonette.RecoveryOrder; }).OrderBy(delegate(int value) { return value; }).ToArray();
                if (!orders.SequenceEqual(Enumerable.Range(0, 7)))
                {
                    throw new InvalidOperationException("Egg controllers do not map uniquely to recovery orders 0-6.");
                }
                foreach (DragonetteEggHatchingController controller in controllers)
                {
                    Verify(controller, phase);
                }
                Debug.Log($"SHIPPING_MISSION_PHASE pass=True phase={phase} eggs={controllers.Length}.");
                return true;
            }
            catch (Exception exception)
            {
                Fail($"{phase}: {exception.Message}");
                return false;
            }
        }

        /// <summary>
        /// Per-egg state table. Unhatched needs the whole egg shown, no crack, and no visible or
        /// colliding dragonette. Hatched needs the crack shown and the dragonette both visible and
        /// colliding. Resident needs both shells hidden, a saved residence, and the egg parented to
        /// the dragonette's niche.
        /// </summary>
        private static void Verify(DragonetteEggHatchingController controller, Phase phase)
        {
            DragonetteRecoveryController dragonette = controller.Dragonette ?? throw new InvalidOperationException(controller.name + " has no paired dragonette.");
            DragonetteEggVisualState egg = controller.EggVisual ?? throw new InvalidOperationException($"Order {dragonette.RecoveryOrder} has no egg visual.");
            // Inactive children are included, so hidden parts still count as bound. Visibility
            // below requires each part to be enabled and active in the hierarchy.
            Renderer[] dragonRenderers = dragonette.GetComponentsInChildren<Renderer>(true);
            Collider[] dragonColliders = dragonette.GetComponentsInChildren<Collider>(true);
            if (dragonRenderers.Length == 0 || dragonColliders.Length == 0)
            {
                throw new InvalidOperationException($"Order {dragonette.RecoveryOrder} has incomplete newborn presentation bindings.");
            }
            bool wholeActive = egg.WholeEggVisual != null && egg.WholeEggVisual.activeInHierarchy;
            bool crackedActive = egg.CrackedEggVisual != null && egg.CrackedEggVisual.activeInHierarchy;
            bool dragonVisible = dragonRenderers.Any(delegate(Renderer item) { return item.enabled && item.gameObject.activeInHierarchy; });
            bool hatchlingCollision = dragonColliders.Any(delegate(Collider item) { return item.enabled && item.gameObject.activeInHierarchy; });
            switch (phase)
            {
                case Phase.Unhatched:
                    if (controller.IsHatched || egg.Stage != DragonetteEggStage.Whole || !wholeActive || crackedActive || dragonVisible || hatchlingCollision)
                    {
                        throw new InvalidOperationException($"Order {dragonette.RecoveryOrder} violates unhatched state: whole={wholeActive}, cracked={crackedActive}, dragon={dragonVisible}, collider={hatchlingCollision}.");
                    }
                    break;
                case Phase.Hatched:
                    if (!controller.IsHatched || egg.Stage != DragonetteEggStage.Hatched || wholeActive || !crackedActive || !dragonVisible || !hatchlingCollision)
                    {
                        throw new InvalidOperationException($"Order {dragonette.RecoveryOrder} violates hatched state: whole={wholeActive}, cracked={crackedActive}, dragon={dragonVisible}, collider={hatchlingCollision}.");
                    }
                    break;
                case Phase.Resident:
                    if (!controller.IsHatched || egg.Stage != DragonetteEggStage.Hatched || wholeActive || crackedActive || !dragonVisible || !dragonette.HasSavedResidence || dragonette.Assignment?.Niche == null || egg.transform.parent != dragonette.Assignment.Niche)
                    {
                        throw new InvalidOperationException($"Order {dragonette.RecoveryOrder} violates resident state or nest-home binding.");
                    }
                    break;
            }
        }

        /// <summary>
        /// Moves the transform and the rigidbody together, clears velocities only on non-kinematic
        /// bodies, and syncs transforms so later raycasts and queries see the new position.
        /// </summary>
        private static void RelocateAuditBody(Transform actor, Vector3 position)
        {
            actor.position = position;
            if (actor.TryGetComponent(out Rigidbody body))
            {
                // Interpolation is switched off and stays off, so the rendered pose does not blend
                // from the old position.
                body.interpolation = RigidbodyInterpolation.None;
                body.position = position;
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Builds a slash-separated path from root to node, such as Haven/Nest/Target. A null
        /// transform gives &lt;missing&gt;.
        /// </summary>
        private static string HierarchyPath(Transform transform)
        {
            string path = transform == null ? "<missing>" : transform.name;
            while (transform != null && transform.parent != null)
            {
                transform = transform.parent;
                path = transform.name + "/" + path;
            }
            return path;
        }

        /// <summary>
        /// The single failure exit. Disabling the component is the signal callers check, the
        /// isolated save is wiped and closed, a pass=False error line is logged, and the player
        /// quits with status 24. Callers still stop right after calling it.
        /// </summary>
        private void Fail(string reason)
        {
            enabled = false;
            DradeRaSave.ClearKnownProgress();
            DradeRaSave.EndIsolatedContractTest();
            Debug.LogError("SHIPPING_MISSION_STATE_AUDIT pass=False " + reason);
            Application.Quit(24);
        }
    }
}
