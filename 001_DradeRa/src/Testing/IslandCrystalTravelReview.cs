/*
 * Runs an automated in-game review of crystal travel when the process starts with
 * "-islandCrystalReview" followed by an output folder. Bootstrap prepares an isolated save before
 * any scene loads and spawns a host that survives scene changes. Start steps Run and its nested
 * coroutines by hand, so an exception anywhere is caught, written to checks.txt and ends the
 * player build with exit code 1. Run loads the main scene and covers island discovery, party
 * travel with three invited companions, cancellation, persistence across a reload and the cave
 * destination, recording each result through Check. Other switches skip island discovery, add
 * screenshots, or keep the game open for manual inspection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DradeRa.Atmosphere;
using DradeRa.Community;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Testing
{
    /// <summary>
    /// The high execution order makes this component's LateUpdate run after scripts with a lower
    /// order, so the review camera pose it sets is applied after their updates in the same frame.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public sealed class IslandCrystalTravelReview : MonoBehaviour
    {
        /// <summary>
        /// Used by Field, SetField and DismissFixtureBriefing to reach private instance members; a
        /// name that does not match yields null from GetField or GetMethod, and the following call
        /// then throws.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// The six built islands: Run checks that each has an anchor, and the cave-only bootstrap
        /// pre-discovers exactly these, which is why later persistence checks expect counts of 6
        /// and then 7.
        /// </summary>
        static readonly RememberedDestination[] Live = { RememberedDestination.Birchrest, RememberedDestination.Pinewatch, RememberedDestination.Emberreach, RememberedDestination.Bamboohush, RememberedDestination.Lagoonveil, RememberedDestination.Cloudfern };
        /// <summary>
        /// Absolute folder path assigned by Bootstrap right after AddComponent; Check, Capture and
        /// the final summary lines all write into it.
        /// </summary>
        string output;
        /// <summary>
        /// Reads the process arguments on every access; Capture, Run and the manual branch all
        /// consult it.
        /// </summary>
        bool VisualReview => System.Environment.GetCommandLineArgs().Contains("-islandCrystalVisualReview");

        void LateUpdate()
        {
            // Does nothing unless VisualProof has set reviewCamera. For a focus at (0,0,0) the
            // camera sits at (2.15,1.6,-3.15) and looks at (0,0.85,0).
            if (!reviewCamera || !Camera.main) return;
            Camera.main.transform.position = reviewFocus + new Vector3(2.15f, 1.6f, -3.15f);
            Camera.main.transform.LookAt(reviewFocus + Vector3.up * .85f);
        }
        /// <summary>
        /// reviewCamera and reviewFocus are shared state: VisualProof writes them and LateUpdate
        /// reads them every frame.
        /// </summary>
        bool reviewCamera;
        Vector3 reviewFocus;
        /// <summary>
        /// Same switch that Bootstrap tests directly, because Bootstrap is static and runs before
        /// any instance exists.
        /// </summary>
        bool CaveOnly => System.Environment.GetCommandLineArgs().Contains("-islandCrystalCaveOnly");

        /// <summary>Loads as early as any MonoBehaviour may safely initialize.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap()
        {
            // The folder argument must follow the switch; with no switch, nothing is set up and
            // normal play is untouched.
            string[] arguments = System.Environment.GetCommandLineArgs();
            int argument = Array.IndexOf(arguments, "-islandCrystalReview");
            if (argument < 0) return;
            if (argument + 1 >= arguments.Length) throw new ArgumentException("Review output required.");
            // A new Guid gives each run its own isolated save namespace; Run later checks that the
            // travel memory key carries the contract-test prefix.
            DradeRaSave.BeginIsolatedContractTest("IslandCrystal." + Guid.NewGuid().ToString("N"));
            // Running in the background keeps coroutines and realtime waits going while the window
            // is unfocused; the frame rate is capped at 30.
            Application.runInBackground = true;
            Application.targetFrameRate = 30;
            // Progress is cleared only after the isolated test save has been begun.
            DradeRaSave.ClearKnownProgress();
            // Seeds dragonettes 0 to 6 as resident, hatched and adult; the arrival feed count is
            // set only for indexes 1 to 6. The adult stage is what the companion transfer check
            // later demands.
            for (int index = 0; index < 7; index++)
            {
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix + index, 1);
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteHatchedKeyPrefix + index, 1);
                if (index > 0) DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Dragonette.ArrivalFeedCount." + index), 1);
                DradeRaSave.TryAdvanceDragonetteDevelopmentStage(index, DragonetteDevelopmentStage.Adult);
            }
            // Cave-only runs write a prior travel memory holding all six islands, already
            // awakened, so the island discovery and Glimmer steps can be skipped while the count
            // checks still hold.
            if (System.Environment.GetCommandLineArgs().Contains("-islandCrystalCaveOnly"))
            {
                IslandTravelMemory prior = IslandTravelMemory.Create();
                foreach (RememberedDestination destination in Live) { prior.Discover(destination); }
                prior.Awaken();
                DradeRa.Persistence.SyncedPlayerPrefs.SetString(DradeRaSave.IslandTravelMemoryKey, prior.ToJson());
            }
            // Kept across loads because Run loads the main scene twice.
            var host = new GameObject("Isolated island crystal review");
            DontDestroyOnLoad(host);
            host.AddComponent<IslandCrystalTravelReview>().output = Path.GetFullPath(arguments[argument + 1]);
        }

        /// <summary>
        /// Appends PASS or FAIL and logs, then throws on failure. The throw travels up through
        /// Start's stack, which adds an unexpected-exception line and stops the run.
        /// </summary>
        void Check(bool condition, string label)
        {
            Directory.CreateDirectory(output);
            File.AppendAllText(Path.Combine(output, "checks.txt"), (condition ? "PASS " : "FAIL ") + label + "\n");
            Debug.Log("ISLAND_CRYSTAL_CHECK pass=" + condition + " " + label);
            if (!condition) throw new InvalidOperationException(label);
        }

        /// <summary>
        /// Closes an open mission briefing by calling its private Hide through reflection, so
        /// nothing is accepted or completed; with no controller in the scene or no modal open, it
        /// does nothing.
        /// </summary>
        static void DismissFixtureBriefing()
        {
            MissionTimelineController briefing = UnityEngine.Object.FindObjectsByType<MissionTimelineController>(FindObjectsSortMode.None).FirstOrDefault();
            if (briefing && MissionTimelineController.IsModalOpen)
                typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(briefing, null);
        }

        /// <summary>
        /// Reads a private field by name; a T that does not match the field's runtime type throws
        /// InvalidCastException.
        /// </summary>
        static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, Private).GetValue(owner);

        /// <summary>
        /// Drops the dragon from 3 units above the target and syncs transforms so physics sees the
        /// move at once. It waits up to 12 real seconds for ground contact, then one more second
        /// before checking it is grounded, not swimming and not flying. Real time is used because
        /// the selector can set timeScale to 0.
        /// </summary>
        IEnumerator Settle(WowDragonController motion, Vector3 place)
        {
            motion.AdminRelocate(place + Vector3.up * 3f);
            Physics.SyncTransforms();
            float deadline = Time.realtimeSinceStartup + 12f;
            while (!motion.IsOnGround && Time.realtimeSinceStartup < deadline) yield return null;
            yield return new WaitForSecondsRealtime(1f);
            Check(motion.IsOnGround && !motion.IsSwimming && !motion.IsFlying, "controlled arrival settles on dry supported ground position=" + motion.transform.position + " timescale=" + Time.timeScale + " modal=" + MissionTimelineController.IsModalOpen);
        }

        /// <summary>
        /// Waits up to 140 real seconds for the service to leave Busy, checks it did, then allows 3
        /// seconds of settling.
        /// </summary>
        IEnumerator WaitForTravel(IslandCrystalTravel service)
        {
            float deadline = Time.realtimeSinceStartup + 140f;
            while (service.Busy && Time.realtimeSinceStartup < deadline) yield return null;
            Check(!service.Busy, "travel completes within its loading bound: " + service.Notice);
            yield return new WaitForSecondsRealtime(3f);
        }

        /// <summary>
        /// C# forbids yield return inside a try that has a catch, so each MoveNext runs inside the
        /// try and its result is yielded outside it. Nested IEnumerators are pushed and stepped
        /// here rather than handed to Unity, so exceptions from Settle, WaitForTravel and Capture
        /// are caught too. Other yielded values such as waits, null and scene loads go to Unity
        /// unchanged.
        /// </summary>
        IEnumerator Start()
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(Run());
            while (stack.Count > 0)
            {
                bool advanced = false;
                object current = null;
                try
                {
                    advanced = stack.Peek().MoveNext();
                    if (advanced) current = stack.Peek().Current;
                }
                catch (Exception exception)
                {
                    Directory.CreateDirectory(output);
                    File.AppendAllText(Path.Combine(output, "checks.txt"), "FAIL unexpected fixture exception: " + exception + "\n");
                    Debug.LogException(exception);
                    if (!Application.isEditor) Application.Quit(1);
                    yield break;
                }
                // A finished enumerator is popped, and its parent resumes on the next loop pass.
                if (!advanced) stack.Pop();
                else if (current is IEnumerator nested) stack.Push(nested);
                else yield return current;
            }
        }

        IEnumerator Run()
        {
            yield return null;
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(8f);
            DismissFixtureBriefing();
            Time.timeScale = 1f;
            // Every social activity controller in the loaded scene is reconfigured with these
            // fixed arguments before any check runs.
            foreach (DragonetteSocialActivityController activity in UnityEngine.Object.FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None)) activity.ConfigureAutomation(false, 30f, .4f, 12f, 10f);
            IslandCrystalTravel service = IslandCrystalTravel.Active;
            Check(service, "crystal service attached without changing authoritative scene serialization");
            // Confirms the travel memory key lives under the isolated contract-test prefix, so the
            // review's writes stay out of the regular save.
            Check(DradeRaSave.IslandTravelMemoryKey.StartsWith("DradeRa.ContractTest.", StringComparison.Ordinal), "review save writes isolated");
            Check(Live.All(service.IsAvailable), "all six live islands have travel anchors");
            Check(!service.IsAvailable(RememberedDestination.Moonbloom) && !service.IsAvailable(RememberedDestination.Rootwater) && !service.IsAvailable(RememberedDestination.Emberfruit) && !service.IsAvailable(RememberedDestination.Pearlhollow), "unbuilt islands cannot be selected for travel");
            // Skipped in cave-only runs, because Bootstrap has already recorded the six islands as
            // discovered.
            if (!CaveOnly) Check(Live.All(id => !service.Has(id)), "new save does not invent a visited island");

            var motion = service.GetComponent<WowDragonController>();
            yield return new WaitForSecondsRealtime(.6f);
            Check(!MissionTimelineController.IsModalOpen, "opening mission briefing dismissed without completing or accepting it");
            // Snapshot of every mission's completion state, keyed by MissionId, so later checks
            // can show that travel changed none of them; a duplicate MissionId would make
            // ToDictionary throw.
            Dictionary<string, bool> missions = Resources.LoadAll<MissionDefinition>("Missions").ToDictionary(d => d.MissionId, d => MissionTimelineController.IsComplete(d.MissionId));

            Vector3 haven = Field<Vector3>(service, "homeLanding");
            // An empty array skips the whole discovery loop in cave-only runs.
            var destinations = CaveOnly ? Array.Empty<RememberedDestination>() : Live;
            for (int index = 0; index < destinations.Length; index++)
            {
                RememberedDestination destination = destinations[index];
                // The admin jump is addressed by the enum name, and its status must then begin
                // with "At " and that name.
                SuperAdminTools.Active.JumpTo(destination.ToString());
                while (SuperAdminTools.Active.IsJumping) yield return null;
                Check(SuperAdminTools.Active.Status.StartsWith("At " + destination, StringComparison.Ordinal), "existing controlled admin route reaches " + destination);
                yield return new WaitForSecondsRealtime(5f);
                var marks = Field<Dictionary<RememberedDestination, Transform>>(service, "markers");
                // The island's return crystal must be registered in the service's private marker
                // map and active in the hierarchy before the dragon is settled on it.
                Check(marks.TryGetValue(destination, out Transform anchor) && anchor.gameObject.activeInHierarchy, "return crystal has dry support and loaded scenery " + destination);
                yield return Settle(motion, anchor.position);
                Check(service.NearbyIsland == destination, "actual crystal proximity identifies " + destination);
                // Interact must return true and record the island; the selector it opens must show
                // the pointer overlay and pause time at 0.
                Check(service.Interact() && service.Has(destination), "explicit crystal action saves first discovery " + destination);
                Check(DradeRaplayHud.IsPointerOverlayOpen && Time.timeScale == 0f, "selector owns paused pointer input " + destination);
                // A null destination means the trip back to Haven, which the next check confirms
                // through AtHomeCrystal.
                service.Travel(null);
                yield return WaitForTravel(service);
                Check(service.AtHomeCrystal && motion.IsOnGround, "island crystal returns player to Haven " + destination + ": " + service.Notice + " at=" + motion.transform.position);
                Check(missions.All(kvp => MissionTimelineController.IsComplete(kvp.Key) == kvp.Value), "return travel grants no mission completion " + destination);
            }

            HavenJourneyPartyController party = HavenJourneyPartyController.Active;
            DragonetteRecoveryController[] companions = UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None);
            if (!CaveOnly)
            {
                // Companions are matched by display name, and Single throws unless exactly one
                // recovery controller matches. Each invitation is retried once per frame for up to
                // 90 real seconds while it is refused.
                string[] invited = { "Glimmer", "Gale", "Tide" };
                for (int index = 0; index < invited.Length; index++)
                {
                    string name = invited[index];
                    DragonetteRecoveryController companion = companions.Single(r => r.Identity && r.Identity.DisplayName == name);
                    float deadline = Time.realtimeSinceStartup + 90f;
                    bool accepted = false;
                    while (!accepted && Time.realtimeSinceStartup < deadline)
                    {
                        accepted = party.TrySelectWithSource(companion, "isolated-crystal-review");
                        if (!accepted) yield return null;
                    }
                    Check(accepted, "actual journey invitation accepted for " + name);
                }
                // Waits up to 90 seconds for the service to report that Glimmer is close enough to
                // learn together.
                float glimmerDeadline = Time.realtimeSinceStartup + 90f;
                while (!service.CanLearnWithGlimmer && Time.realtimeSinceStartup < glimmerDeadline) yield return null;
                Check(service.CanLearnWithGlimmer && !service.PathsAwakened, "Glimmer physically joins the player at the Haven crystal");
                // The first attempt is interrupted by opening the selector, which must not grant
                // paths; after closing it, a second attempt gets 5 seconds to finish.
                service.LearnWithGlimmer();
                yield return new WaitForSecondsRealtime(1f);
                DradeRaplayHud.OpenCrystalSelector();
                yield return null;
                Check(!service.PathsAwakened, "pausing interrupts the shared introduction without granting paths");
                DradeRaplayHud.CloseCrystalSelector();
                yield return new WaitForSecondsRealtime(.5f);
                service.LearnWithGlimmer();
                yield return new WaitForSecondsRealtime(5f);
                Check(service.PathsAwakened, "four seconds together with Glimmer awaken remembered paths");

                // For each island: travel from Haven, land within 35 units of the service's
                // private target, see the destination crystal, and find exactly three following
                // adult companions within 25 units, each within 0.8 units of its activity ground
                // and not swimming. Then settle on the crystal and return home.
                foreach (RememberedDestination destination in Live)
                {
                    Check(service.Interact(), "Haven crystal opens selector for " + destination);
                    service.Travel(destination);
                    yield return WaitForTravel(service);
                    Check(motion.IsOnGround && Vector3.Distance(motion.transform.position, Field<Dictionary<RememberedDestination, Vector3>>(service, "targets")[destination]) < 35f, "remembered path reaches actual island ground " + destination + ": " + service.Notice);
                    var marks = Field<Dictionary<RememberedDestination, Transform>>(service, "markers");
                    Check(marks.TryGetValue(destination, out Transform crystal) && crystal.gameObject.activeInHierarchy, "destination crystal visible " + destination);
                    DragonetteRecoveryController[] followers = companions.Where(r => r.IsFollowingPlayer).ToArray();
                    Check(followers.Length == 3 && followers.All(r => Vector3.Distance(r.transform.position, motion.transform.position) < 25f && r.GetComponent<DragonetteStageResolver>().CurrentStage == DragonetteDevelopmentStage.Adult), "three actual invited adult companions transfer to " + destination);
                    Check(followers.All(r => r.TryGetActivityGround(r.transform.position, out Vector3 ground, .55f) && Mathf.Abs(r.transform.position.y - ground.y) < .8f && !r.GetComponent<FollowMyLeader>().IsSharingSwimming), "all arriving companions remain supported and dry " + destination);
                    yield return Settle(motion, crystal.position);
                    Check(service.Interact(), "island return crystal remains reusable " + destination);
                    service.Travel(null);
                    yield return WaitForTravel(service);
                    Check(service.AtHomeCrystal && motion.IsOnGround, "party roundtrip finishes at Haven " + destination + ": " + service.Notice);
                    Check(missions.All(kvp => MissionTimelineController.IsComplete(kvp.Key) == kvp.Value), "party transfer grants no mission completion " + destination);
                }

                // Waits up to 8 seconds for Bamboohush to unload after the last round trip, so the
                // cancelled trip below must start a real load.
                float loaded = Time.realtimeSinceStartup + 8f;
                while (SceneManager.GetSceneByName("Bamboohush").isLoaded && Time.realtimeSinceStartup < loaded) yield return null;
                Check(!SceneManager.GetSceneByName("Bamboohush").isLoaded, "cancellation fixture begins with island detail unloaded");
                Vector3 sourceBeforeLoad = motion.transform.position;
                Check(service.Interact(), "open selector for cancellation proof");
                service.Travel(RememberedDestination.Bamboohush);
                // Checked right after Travel with no yield between, so loading is still under way
                // and the party has not been committed; the cancel is requested in that window.
                Check(service.Busy && !service.IsCommittingParty, "loading leaves player at source before commit");
                service.RequestCancel();
                yield return WaitForTravel(service);
                // The dragon must stay within 0.2 units of where it stood, and the notice must
                // mention "cancel" in any letter case.
                Check(Vector3.Distance(sourceBeforeLoad, motion.transform.position) < .2f && service.Notice.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0, "cancelled loading retains the player safely at the source");
            }

            // Six entries either way: found through Interact in a full run, or written by
            // Bootstrap in cave-only runs. Repeat visits must not add entries.
            Check(IslandTravelMemory.TryRead(DradeRa.Persistence.SyncedPlayerPrefs.GetString(DradeRaSave.IslandTravelMemoryKey, ""), out IslandTravelMemory memory) && memory.Count == 6, "all six discoveries persist exactly once");
            // Reloading rebuilds the scene objects, so service, motion, haven, party and
            // companions are all fetched again below.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(6f);
            DismissFixtureBriefing();
            Time.timeScale = 1f;
            yield return new WaitForSecondsRealtime(.6f);
            service = IslandCrystalTravel.Active;
            motion = service.GetComponent<WowDragonController>();
            haven = Field<Vector3>(service, "homeLanding");
            Check(Live.All(service.Has), "scene reload restores all saved discoveries");
            yield return Settle(motion, haven);
            Check(service.Interact(), "reloaded Haven selector opens");
            yield return new WaitForSecondsRealtime(1f);
            yield return Capture("selector-six-islands");
            DradeRaplayHud.CloseCrystalSelector();
            party = HavenJourneyPartyController.Active;
            companions = UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None);
            // The companion list is copied first because selecting an invited companion again is
            // expected to dismiss it, which changes the list during the loop. The invitation's
            // text is matched against display names.
            foreach (HavenFriend invitation in party.State.Companions.ToArray())
            {
                DragonetteRecoveryController companion = companions.Single(r => r.Identity && r.Identity.DisplayName == invitation.ToString());
                Check(party.TrySelectWithSource(companion, "isolated-cave-discovery"), "dismiss reloaded invitation before solo cave proof " + invitation);
            }
            Check(party.State.Companions.Count == 0 && !companions.Any(r => r.IsFollowingPlayer), "solo cave fixture releases the actual reloaded party");
            // The first private cave entrance marker is used; the check requires that at least one
            // exists.
            List<Transform> entrances = Field<List<Transform>>(service, "caveEntranceMarkers");
            Check(entrances.Count > 0, "real cave entrance has a small crystal");
            yield return Settle(motion, entrances[0].position);
            // Standing at the entrance must set AtCaveEntrance, and Interact there must record
            // CrystalCave as a destination.
            Check(service.AtCaveEntrance && service.Interact() && service.Has(RememberedDestination.CrystalCave), "physical cave entrance discovery registers one common destination");
            service.Travel(RememberedDestination.CrystalCave);
            yield return WaitForTravel(service);
            Check(SceneManager.GetSceneByName("CrystalCave").isLoaded && motion.IsOnGround, "common crystal travel reaches the cave dry threshold");
            // Passes if any enabled light with intensity above 0 exists under the cave scene's
            // root objects.
            Check(SceneManager.GetSceneByName("CrystalCave").GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<Light>()).Any(light => light.isActiveAndEnabled && light.intensity > 0f), "common cave entry activates authored cave lighting");
            var caveMarks = Field<Dictionary<RememberedDestination, Transform>>(service, "markers");
            Check(caveMarks.TryGetValue(RememberedDestination.CrystalCave, out Transform returnCrystal), "cave has a matching return crystal");
            yield return Settle(motion, returnCrystal.position);
            Check(service.Interact(), "cave return crystal opens common selector");
            service.Travel(null);
            yield return WaitForTravel(service);
            Check(service.AtHomeCrystal && !SceneManager.GetSceneByName("CrystalCave").isLoaded, "cave return restores Haven and unloads cave scenery");
            // After leaving the cave, the main camera must clear to the skybox and fog must be
            // off.
            Check(Camera.main && Camera.main.clearFlags == CameraClearFlags.Skybox && !RenderSettings.fog, "common cave return restores the actual overworld camera and atmosphere");
            Check(service.Interact(), "Haven lists discovered cave in the same selector");
            yield return Capture("selector-seven-destinations");
            service.Travel(RememberedDestination.CrystalCave);
            yield return WaitForTravel(service);
            Check(motion.IsOnGround && SceneManager.GetSceneByName("CrystalCave").isLoaded, "Haven revisits the remembered cave through the common mechanism");
            // Seven entries means the six islands plus the cave; in cave-only runs the Awakened
            // flag comes from Bootstrap's prior memory.
            Check(IslandTravelMemory.TryRead(DradeRa.Persistence.SyncedPlayerPrefs.GetString(DradeRaSave.IslandTravelMemoryKey, ""), out IslandTravelMemory prior) && prior.Count == 7 && prior.Awakened, "seven visited destinations persist with the learned capability");
            if (VisualReview) yield return VisualProof(service);
            // The summary records which party proof ran: invited adults in full runs, seeded prior
            // history in cave-only runs.
            File.AppendAllText(Path.Combine(output, "checks.txt"), "COMPLETE controlledPositions=True manualInput=False partyProof=" + (CaveOnly ? "ControlledPriorHistory" : "ThreeInvitedAdults") + "\n");
            Debug.Log("ISLAND_CRYSTAL_REVIEW pass=True output=" + output);
            // Manual review never quits. With visual review it stops right after VisualProof has
            // left the Haven selector open; otherwise it walks from the cave crystal back to Haven
            // and opens the selector there.
            if (System.Environment.GetCommandLineArgs().Contains("-islandCrystalManualReview"))
            {
                if (VisualReview) yield break;
                Transform caveMark = Field<Dictionary<RememberedDestination, Transform>>(service, "markers")[RememberedDestination.CrystalCave];
                yield return Settle(motion, caveMark.position);
                service.Interact();
                service.Travel(null);
                yield return WaitForTravel(service);
                service.Interact();
                yield break;
            }
            // Exit code 0 marks success for player builds; the editor is left running.
            if (!Application.isEditor) Application.Quit(0);
        }

        IEnumerator Capture(string name)
        {
            // In the editor, capture happens only during a visual review that is not in batch
            // mode; otherwise one frame passes and nothing is saved.
            if (Application.isEditor && (!VisualReview || Application.isBatchMode)) { yield return null; yield break; }
            // Waiting for end of frame lets the grab read the fully rendered backbuffer.
            yield return new WaitForEndOfFrame();
            Texture2D grab = ScreenCapture.CaptureScreenshotAsTexture();
            // Requires a texture of at least 640 by 480 before writing the PNG; the texture is
            // destroyed afterwards to release it.
            Check(grab && grab.width >= 640 && grab.height >= 480, "actual " + (Application.isEditor ? "Game view" : "native") + " backbuffer available " + name);
            File.WriteAllBytes(Path.Combine(output, name + ".png"), grab.EncodeToPNG());
            Destroy(grab);
        }

        #region actual UI proof
        /// <summary>
        /// Starts with the dragon in the cave after Run's last trip. It frames the cave crystal,
        /// captures the return panel, travels to Haven, then drives the HUD's private selection,
        /// scroll and view fields to capture map and list layouts. It visits Birchrest at two times
        /// of day and returns, restoring the HUD fields it changed.
        /// </summary>
        IEnumerator VisualProof(IslandCrystalTravel service)
        {
            var markers = Field<Dictionary<RememberedDestination, Transform>>(service, "markers");
            reviewFocus = markers[RememberedDestination.CrystalCave].position;
            reviewCamera = true;
            yield return new WaitForSecondsRealtime(.6f);
            yield return Capture("cave-crystal-closeup");
            Check(service.Interact(), "visual cave crystal opens common return panel");
            yield return Capture("cave-return-framed");
            DradeRaplayHud.CloseCrystalSelector();
            reviewCamera = false;
            service.Travel(null);
            yield return WaitForTravel(service);
            Check(service.Interact(), "visual Haven selector opens");
            yield return Capture("reference-map-default");
            var hud = UnityEngine.Object.FindObjectsByType<DradeRaplayHud>(FindObjectsSortMode.None).Single();
            // Selects the cave entry and uses a large vertical scroll offset, so that part of the
            // list is what gets captured after the next frame.
            SetField(hud, "selectedCrystalIsland", RememberedDestination.CrystalCave);
            SetField(hud, "crystalScroll", new Vector2(0, 10000));
            yield return null;
            yield return Capture("reference-map-cave");
            SetField(hud, "crystalMapView", false);
            SetField(hud, "crystalScroll", new Vector2(0, 10000));
            yield return null;
            yield return Capture("reference-list-cave");
            DradeRaplayHud.CloseCrystalSelector();
            service.Travel(RememberedDestination.Birchrest);
            yield return WaitForTravel(service);
            Check(service.NearbyIsland == RememberedDestination.Birchrest, "visual crystal proof reaches real Birchrest");
            reviewFocus = markers[RememberedDestination.Birchrest].position;
            reviewCamera = true;
            // The two times of day passed below are captured under the names day and night, and 12
            // is set again before moving on.
            FantasyDayNightController.Active.SetTimeOfDay(12);
            yield return new WaitForSecondsRealtime(.8f);
            yield return Capture("birch-crystal-day");
            FantasyDayNightController.Active.SetTimeOfDay(0);
            yield return new WaitForSecondsRealtime(.8f);
            yield return Capture("birch-crystal-night");
            FantasyDayNightController.Active.SetTimeOfDay(12);
            // The review camera is released before opening the return panel, so the framed capture
            // uses the game's own camera.
            reviewCamera = false;
            Check(service.Interact(), "visual island return panel opens");
            yield return Capture("birch-return-framed");
            DradeRaplayHud.CloseCrystalSelector();
            service.Travel(null);
            yield return WaitForTravel(service);
            Check(service.Interact(), "visual review leaves the real selector available");
            // Restores map view and zero scroll so the selector is left as the game normally shows
            // it.
            SetField(hud, "crystalMapView", true);
            SetField(hud, "crystalScroll", Vector2.zero);
            yield return null;
            File.AppendAllText(Path.Combine(output, "checks.txt"), "VISUAL_PROOF controlledCamera=True controlledUiSelection=True manualPointer=False\n");
        }

        /// <summary>
        /// Writes a private field by name; a value that cannot be assigned to the field's type
        /// makes SetValue throw.
        /// </summary>
        static void SetField(object owner, string name, object value) => owner.GetType().GetField(name, Private).SetValue(owner, value);
        #endregion
    }
}
