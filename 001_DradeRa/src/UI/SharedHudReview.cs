/*
 * A command-line-driven capture run that starts only when "-sharedHudReview" is followed by an
 * absolute directory. Before any scene loads, Bootstrap starts an isolated save scope and seeds it
 * with hatched dragonettes, stage advances and a world clock. It then creates a persistent
 * instance whose Start coroutine loads the gameplay scene and drives the HUD, journal, settings
 * and mission panels, mostly through reflection on private members. Each Capture checks whether
 * the mission modal is open as expected, then saves a PNG. Every exit path goes through Finish,
 * which writes result.txt, closes the isolated scope and quits with exit code 0 or 1.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.InputControls;
using DradeRa.Missions;
using DradeRa.Persistence;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.UI
{
    // Standalone shipped HUD/journal review running against an isolated save.
    public sealed class SharedHudReview : MonoBehaviour
    {
        /// <summary>
        /// Binding flags for private instance members; Call and every field lookup use them, so a
        /// renamed or removed private member makes GetMethod or GetField return null.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        string output;
        string scope;

        /// <summary>
        /// Invokes a private instance method by name. Only the name is matched, so an overloaded
        /// name causes an ambiguous-match error.
        /// </summary>
        static void Call(object owner, string method, params object[] args)
        {
            owner.GetType().GetMethod(method, Private).Invoke(owner, args);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            int option = Array.IndexOf(args, "-sharedHudReview");
            if (option < 0) return;
            // The argument after the flag must be a rooted path. Otherwise the run throws before
            // any save state is touched.
            if (option + 1 >= args.Length || !Path.IsPathRooted(args[option + 1]))
                throw new ArgumentException("HUD review needs an absolute output directory.");
            // A unique scope name, so each run isolates its own save data.
            var scope = "SharedHudReview." + Guid.NewGuid().ToString("N");
            DradeRaSave.BeginIsolatedContractTest(scope);
            var root = new GameObject("Shared HUD explicit review");
            DontDestroyOnLoad(root);
            var review = root.AddComponent<SharedHudReview>();
            review.output = args[option + 1];
            review.scope = scope;
            Application.runInBackground = true;
            // Clears the saved progress inside the isolated scope before seeding it, so earlier
            // data in that scope does not change the frames.
            DradeRaSave.ClearKnownProgress();
            // Orders 0 to 6 are marked resident and hatched. The continue skips order 0 when
            // setting the arrival feed count, so only orders 1 to 6 get that key.
            for (var order = 0; order < 7; order++)
            {
                SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix + order, 1);
                SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteHatchedKeyPrefix + order, 1);
                if (order <= 0) continue;
                SyncedPlayerPrefs.SetInt(DradeRaSave.Key(
                    "DradeRa.Dragonette.ArrivalFeedCount." + order), 1);
            }
            SyncedPlayerPrefs.SetInt(DradeRaSave.GaleGrownKey, 1);
            SyncedPlayerPrefs.SetInt(DradeRaSave.GaleYoungKey, 1);
            // Orders 1, 2 and 6 go to Hatchling, and order 6 is then advanced a second time, to
            // Young.
            foreach (var order in new[] { 1, 2, 6 })
                DradeRaSave.TryAdvanceDragonetteDevelopmentStage(
                    order, DragonetteDevelopmentStage.Hatchling);
            DradeRaSave.TryAdvanceDragonetteDevelopmentStage(
                6, DragonetteDevelopmentStage.Young);
            DradeRaSave.SaveWorldClock(0.5f, 40, true);
            // Touch preview is on only when "-sharedHudTouch" is also passed. Start reads the flag
            // again after the scene load.
            FantasyTouchControls.Preview = args.Contains("-sharedHudTouch");
        }

        IEnumerator Start()
        {
            Directory.CreateDirectory(output);
            SceneManager.LoadScene("CartoonDargonVerySmall");
            // Waits in real time, because the HUD can set timeScale to 0.
            yield return new WaitForSecondsRealtime(3f);

            FantasyTouchControls.Preview = System.Environment.GetCommandLineArgs().Contains("-sharedHudTouch");
            var hud = FindAnyObjectByType<DradeRaplayHud>();
            var mission = FindAnyObjectByType<MissionTimelineController>();
            // Without both shipped components, the run ends as a failure and no frames are
            // captured.
            if (hud == null || mission == null)
            {
                StartCoroutine(Finish(false, "Shipping HUD owner missing"));
                yield break;
            }

            var ready = typeof(MissionTimelineController).GetField("presentationReady", Private);
            var deadline = Time.realtimeSinceStartup + 30f;
            // Polls the mission's private ready flag once per frame, for at most 30 real seconds.
            while (!(bool)ready.GetValue(mission) && Time.realtimeSinceStartup < deadline)
                yield return null;
            if (!(bool)ready.GetValue(mission))
            {
                StartCoroutine(Finish(false, "Mission startup timed out"));
                yield break;
            }
            // Stop the mission's own coroutines before the review starts.
            mission.StopAllCoroutines();
            // The ready flag stays false for the rest of the run, except in steps that set it to
            // true and clear it again afterwards.
            ready.SetValue(mission, false);
            if (MissionTimelineController.IsModalOpen)
                Call(mission, "Hide");

            // Only active recovery controllers with orders 1, 2 or 6 are selected. These are the
            // same orders whose stages Bootstrap advanced.
            var reviewedDragons = FindObjectsByType<DragonetteRecoveryController>(FindObjectsInactive.Exclude)
                .Where(dragon => dragon.RecoveryOrder is 1 or 2 or 6).ToArray();
            foreach (var dragon in reviewedDragons)
                dragon.TrySelectFromHudWithSource("shared-hud-isolated-review");
            // The terrain-only run captures four lighting states and then succeeds, skipping every
            // HUD frame below. Each state sets the lunar day before the time, and the ?. skips
            // both calls when no day-night controller is active.
            if (System.Environment.GetCommandLineArgs().Contains("-terrainSurfaceReview"))
            {
                (float time, int day, string name)[] lighting =
                {
                    (9f, 0, "terrain-morning"),
                    (14f, 0, "terrain-afternoon"),
                    (0f, 0, "terrain-new-moon"),
                    (0f, 14, "terrain-full-moon")
                };
                foreach (var item in lighting)
                {
                    FantasyDayNightController.Active?.SetLunarDay(item.day);
                    FantasyDayNightController.Active?.SetTimeOfDay(item.time);
                    yield return Capture(item.name);
                }
                StartCoroutine(Finish(true, "Painted terrain in morning, afternoon, new moon and " +
                    "full moon; isolated save."));
                yield break;
            }
            FantasyDayNightController.Active?.SetTimeOfDay(12f);

            yield return Capture("01-gameplay-day");
            // The old values of the three mission keys are saved, overridden and written back
            // after the two compass frames. Disabling the mission component while its ready flag
            // is true leaves the marker readable without its own updates running.
            if (System.Environment.GetCommandLineArgs().Contains("-sharedHudCompassReview"))
            {
                // Data only; the first HUD frame already exists so the shipping clock-synchronized refresh runs.
                // No mission-accept ritual, save gesture or reward path executes for these checkpoints.
                var activeKey = DradeRaSave.Key("DradeRa.Mission.Active");
                var acceptedKey = DradeRaSave.Key("DradeRa.Mission.Accepted.gale-first-flight");
                // The compass target belongs to the active mission; clear its completion only inside this
                // isolated scope so the context stays visible.
                var completeKey = DradeRaSave.Key("DradeRa.Mission.Complete.gale-first-flight");
                var oldActive = SyncedPlayerPrefs.GetString(activeKey, "");
                var oldAccepted = SyncedPlayerPrefs.GetInt(acceptedKey, 0);
                var oldComplete = SyncedPlayerPrefs.GetInt(completeKey, 0);
                SyncedPlayerPrefs.SetString(activeKey, "gale-first-flight");
                SyncedPlayerPrefs.SetInt(acceptedKey, 1);
                SyncedPlayerPrefs.SetInt(completeKey, 0);
                mission.enabled = false;
                ready.SetValue(mission, true);

                // Use the real accepted mission's current marker.
                if (!MissionTimelineController.TryGetCompassTarget(out var destination,
                        out _) || destination == null)
                {
                    StartCoroutine(Finish(false, "Compass review has no actual mission target"));
                    yield break;
                }

                // First the shipped far-objective arrow and distance.
                yield return Capture("01-compass-target");
                var player = (Transform)typeof(DradeRaplayHud).GetField("player", Private).GetValue(hud);
                var originalPosition = player.position;
                // Close to the target, so the arrival content shows in the same context panel.
                player.position = destination.position + new Vector3(2f, 0f, 2f);
                yield return Capture("01-compass-arrival-context");
                player.position = originalPosition;
                SyncedPlayerPrefs.SetString(activeKey, oldActive);
                SyncedPlayerPrefs.SetInt(acceptedKey, oldAccepted);
                SyncedPlayerPrefs.SetInt(completeKey, oldComplete);
                ready.SetValue(mission, false);
                mission.enabled = true;
            }
            Call(hud, "SetNearbyChooserOpen", true);
            yield return Capture("02-party");
            // Opening the chooser must leave timeScale at exactly 0, the gameplay-paused flag set
            // and the context action not pressed. Any other result fails the run.
            if (Time.timeScale != 0f || !DradeRaplayHud.IsGameplayPaused
                || DradeRaControls.ContextActionPressed)
            {
                StartCoroutine(Finish(false, "Party ownership failed"));
                yield break;
            }
            Call(hud, "SetNearbyChooserOpen", false);

            var pages = new[]
            {
                DradeRaplayHud.JournalPage.Supplies,
                DradeRaplayHud.JournalPage.Memories,
                DradeRaplayHud.JournalPage.Calendar
            };
            for (var i = 0; i < pages.Length; i++)
            {
                var page = pages[i];
                DradeRaplayHud.OpenJournalPage(page);
                yield return Capture("03-" + page.ToString().ToLowerInvariant());
                if (Time.timeScale != 0f)
                {
                    StartCoroutine(Finish(false, "Journal pause failed"));
                    yield break;
                }
                // The Calendar page also gets a second frame, taken after the private occasions
                // flag is forced to true.
                if (page == DradeRaplayHud.JournalPage.Calendar)
                {
                    typeof(DradeRaplayHud).GetField("occasionsOpen", Private).SetValue(hud, true);
                    yield return Capture("03-occasions");
                }
                // Each journal page is closed before the next opens, so every page starts from a
                // closed menu.
                Call(hud, "SetPauseMenuOpen", false);
            }

            Call(hud, "SetPauseMenuOpen", true);
            // Pages 0 to 3 are selected by writing the private index directly, giving frames
            // 04-settings-0 to 04-settings-3.
            for (var page = 0; page < 4; page++)
            {
                typeof(DradeRaplayHud).GetField("settingsPage", Private).SetValue(hud, page);
                yield return Capture("04-settings-" + page);
            }
            Call(hud, "SetPauseMenuOpen", false);

            // Directly request the invitation journal; no night/save gesture.
            typeof(MissionTimelineController).GetField("presentationReady", Private).SetValue(mission, true);
            // Invitations is the only page captured while the mission modal is open, and Capture
            // expects exactly that. The ready flag is set just before and cleared after Hide.
            DradeRaplayHud.OpenJournalPage(DradeRaplayHud.JournalPage.Invitations);
            yield return Capture("05-invitations");
            if (!MissionTimelineController.IsModalOpen)
            {
                StartCoroutine(Finish(false, "Journal invitation owner missing"));
                yield break;
            }
            Call(mission, "Hide");
            typeof(MissionTimelineController).GetField("presentationReady", Private).SetValue(mission, false);

            // Lunar day 0 at time 0, the same pairing the terrain run labels new moon.
            FantasyDayNightController.Active?.SetLunarDay(0);
            FantasyDayNightController.Active?.SetTimeOfDay(0f);
            yield return Capture("06-gameplay-night");
            StartCoroutine(Finish(true,
                "Actual standalone frames; controlled recovery/time, no manual touch acceptance."));
        }

        /// <summary>
        /// Waits half a real second so the UI can settle before checking which panel owns the
        /// screen.
        /// </summary>
        IEnumerator Capture(string name)
        {
            yield return new WaitForSecondsRealtime(0.5f);
            // Mission completion is a full-screen modal serialized against the Journal. A priority/order leak can
            // no longer depend on this review to avoid overlap: hard-stop and fail before the screenshot.
            var expected = name == "05-invitations";
            // The mission modal must be open for 05-invitations and closed for every other frame.
            // On a mismatch, Finish is started first so result.txt is still written, and the throw
            // then stops this capture before any screenshot.
            if (MissionTimelineController.IsModalOpen != expected)
            {
                StartCoroutine(Finish(false, "Unexpected mission overlay obscures " + name));
                throw new InvalidOperationException("HUD review frame owner mismatch: " + name);
            }
            // Waiting for the end of the frame means the fully rendered frame is what gets
            // captured.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(output, name + ".png"));
            // Leaves a pause after the screenshot call, before the next step changes what is on
            // screen.
            yield return new WaitForSecondsRealtime(0.4f);
            Debug.Log($"SHARED_HUD_REVIEW frame={name} screen={Screen.width}x{Screen.height}");
        }

        IEnumerator Finish(bool passed, string detail)
        {
            // result.txt is written before the scene change, so the verdict is on disk even if a
            // later step fails.
            File.WriteAllText(Path.Combine(output, "result.txt"),
                $"passed={passed}\nscreen={Screen.width}x{Screen.height}\n{detail}\n");
            FantasyTouchControls.Preview = false;
            Time.timeScale = 1f;
            // Touch preview and timeScale are reset, and the loading scene is loaded, before the
            // isolated save scope is closed one frame later.
            yield return SceneManager.LoadSceneAsync("LoadingScreen");
            yield return null;
            DradeRaSave.EndIsolatedContractTest();
            Debug.Log($"SHARED_HUD_REVIEW pass={passed} {detail}");
            // Exit code 0 means passed and 1 means failed, so a calling process can read the
            // verdict.
            Application.Quit(passed ? 0 : 1);
        }
    }
}
