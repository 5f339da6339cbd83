/*
 * Maps an elapsed-day count onto a four-season year. It also runs a command-line-triggered check
 * that the game's clock, weather, HUD and save keep that date across day skips, midnight, scene
 * reloads and process relaunches. HavenDate does the arithmetic and HavenCalendarDefinition
 * supplies the season length. HavenCalendarReview seeds an isolated save before the first scene,
 * then drives either an in-process scenario or a two-process persistence check whose read pass
 * expects the day 49 left by an earlier write pass. Any failed check is written to Failure.txt and
 * ends the process with exit code 1.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace DradeRa.Calendar
{
    /// <summary>
    /// Immutable date derived entirely from a zero-based day count. The season length is not
    /// stored, so one TotalDays can give different Year, Season and Day values, and equality
    /// compares all four.
    /// </summary>
    public readonly struct HavenDate : IEquatable<HavenDate>
    {
        public int TotalDays { get; }
        public int Year { get; }
        public HavenSeason Season { get; }
        public int Day { get; }
        /// <summary>
        /// With 12 days per season a year is 48 days: totalDays 48 gives Year 2, season index 0,
        /// Day 1, and totalDays 11 gives Year 1, season index 0, Day 12. Season is an index from 0
        /// to 3; Year and Day are one-based.
        /// </summary>
        public HavenDate(int totalDays, int daysPerSeason)
        {
            if (totalDays < 0) throw new ArgumentOutOfRangeException(nameof(totalDays));
            // This bound matches the asset's Range and keeps the divisions below from dividing by
            // zero.
            if (daysPerSeason < 1 || daysPerSeason > 90) throw new ArgumentOutOfRangeException(nameof(daysPerSeason));
            TotalDays = totalDays;
            int daysPerYear = daysPerSeason * 4;
            Year = totalDays / daysPerYear + 1;
            Season = (HavenSeason)((totalDays % daysPerYear) / daysPerSeason);
            Day = totalDays % daysPerSeason + 1;
        }
        public bool Equals(HavenDate other) => TotalDays == other.TotalDays && Year == other.Year && Season == other.Season && Day == other.Day;
        public override bool Equals(object obj) => obj is HavenDate date && Equals(date);
        public override int GetHashCode() => HashCode.Combine(TotalDays, Year, Season, Day);
        public override string ToString() => $"{Season} {Day} · Year {Year}";
    }

    [CreateAssetMenu(menuName = "DradeRa/Haven Calendar")]
    public sealed class HavenCalendarDefinition : ScriptableObject
    {
        public const string ResourceName = "HavenCalendar";
        [SerializeField, Range(1, 90)] int daysPerSeason = 12;
        /// <summary>
        /// Clamped again because Range only limits the inspector; a value written into the asset
        /// another way still lands in 1 to 90.
        /// </summary>
        public int DaysPerSeason => Mathf.Clamp(daysPerSeason, 1, 90);
        public int DaysPerYear => DaysPerSeason * 4;
        public HavenDate Date(int elapsedDays) => new HavenDate(elapsedDays, DaysPerSeason);
        /// <summary>
        /// Uses 12-day seasons, the serialized default, without needing an asset instance.
        /// </summary>
        public static HavenDate DefaultDate(int elapsedDays) => new HavenDate(elapsedDays, 12);
    }

    /// <summary>
    /// Activates only when launched with -havenCalendarReview followed by an output directory, and
    /// quits the application when done.
    /// </summary>
    public sealed class HavenCalendarReview : MonoBehaviour
    {
        string output;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap()
        {
            string[] arguments = System.Environment.GetCommandLineArgs();
            int index = Array.FindIndex(arguments, value => string.Equals(value, "-havenCalendarReview", StringComparison.OrdinalIgnoreCase));
            if (index < 0) return;
            if (index + 1 >= arguments.Length) throw new ArgumentException("Calendar review requires an output directory.");
            // Runs before any scene loads, so the isolated save is chosen and seeded before the
            // game reads it.
            DradeRaSave.BeginIsolatedContractTest("HavenCalendarReview");
            // Read mode must keep the previous process's save; every other mode resets progress to
            // day 11 at normalized time 0.5.
            if (!System.Array.Exists(arguments, value => value == "-havenCalendarPersistenceRead"))
            {
                DradeRaSave.ClearKnownProgress();
                DradeRaSave.SaveWorldClock(.5f, 11, true);
                DradeRaSave.MarkProgress();
            }
            GameObject runner = new GameObject("Haven Calendar Review"); DontDestroyOnLoad(runner);
            runner.AddComponent<HavenCalendarReview>().output = Path.GetFullPath(arguments[index + 1]);
        }
        /// <summary>
        /// Steps the routine by hand because C# cannot yield inside a try with a catch. This lets
        /// every exception, including failed Require checks, become Failure.txt and exit code 1,
        /// while each yielded value still reaches Unity.
        /// </summary>
        IEnumerator Start()
        {
            Application.runInBackground = true;
            Directory.CreateDirectory(output);
            string[] arguments = System.Environment.GetCommandLineArgs();
            bool persistence = System.Array.Exists(arguments, value => value == "-havenCalendarPersistenceWrite" || value == "-havenCalendarPersistenceRead");
            IEnumerator routine = persistence ? VerifyPersistence(System.Array.Exists(arguments,
                value => value == "-havenCalendarPersistenceRead")) : Run(); bool failed = false;
            while (true)
            {
                object yielded;
                try { if (!routine.MoveNext()) break; yielded = routine.Current; }
                catch (Exception e) { failed = true; File.WriteAllText(Path.Combine(output, "Failure.txt"), e.ToString()); Debug.LogException(e); break; }
                yield return yielded;
            }
            // The routines leave time frozen, so it is restored before quitting.
            Time.timeScale = 1f; Application.Quit(failed ? 1 : 0);
        }
        /// <summary>
        /// With 12-day seasons the seeded day 11 must read as Spring 12. Advancing 37 days reaches
        /// day 48, Year 2 Spring 1, and must raise one NewDay per day for days 12 through 48 in
        /// order.
        /// </summary>
        IEnumerator Run()
        {
            yield return UnityEngine.SceneManagement.SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            // Time is frozen after the first frame so the clock cannot drift between checks.
            yield return null; Time.timeScale = 0f;
            Atmosphere.FantasyDayNightController clock = Atmosphere.FantasyDayNightController.Active;
            Require(clock != null, "Shipping clock missing.");
            Require(clock.CalendarDate.TotalDays == 11 && clock.CalendarDate.Season == HavenSeason.Spring && clock.CalendarDate.Day == 12, "Existing elapsed-day save did not migrate to Spring 12.");
            var weather = clock.GetComponent<Weather.HavenWeatherController>();
            Require(weather && weather.State != null, "Weather was not installed on restored shipping clock.");
            int initialSeed = weather.State.seed;
            var dates = new System.Collections.Generic.List<HavenDate>();
            clock.NewDay += dates.Add;
            clock.AdvanceCalendarDays(37);
            Require(clock.CalendarDate.Year == 2 && clock.CalendarDate.Season == HavenSeason.Spring && clock.CalendarDate.Day == 1, "Year boundary incorrect.");
            Require(dates.Count == 37, "Skipped-day notifications missing or duplicated.");
            for (int i = 0; i < dates.Count; ++i) Require(dates[i].TotalDays == 12 + i, "Notifications out of order.");
            // A lunar override must change only the moon, and clearing it must restore the phase
            // the timeline gives.
            int timelineMoon = clock.LunarDay; clock.SetLunarDay(14);
            Require(clock.CalendarDate.TotalDays == 48 && clock.LunarDay == 14, "Moon audit changed calendar.");
            clock.ClearLunarDayOverride();
            Require(clock.LunarDay == timelineMoon, "Moon audit did not restore saved timeline.");
            clock.SetTimeOfDay(12f);
            DradeRaSave.SaveWorldClock(clock.NormalizedTime, 48, true);
            yield return UnityEngine.SceneManagement.SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return null; clock = Atmosphere.FantasyDayNightController.Active;
            Require(clock != null && clock.CalendarDate.TotalDays == 48 && !clock.HasLunarAuditOverride,
                "Shipping scene reload lost calendar or persisted an audit override.");
            weather = clock.GetComponent<Weather.HavenWeatherController>();
            var persistedWeather = JsonUtility.FromJson<Weather.HavenWeatherState>(DradeRaSave.LoadHavenWeatherState());
            Require(weather && persistedWeather != null && persistedWeather.seed == initialSeed && weather.State.seed == initialSeed, "Clock flush or scene reload changed weather seed.");
            Require(weather.State.interval == 194 && persistedWeather.interval == 194, "Weather did not follow skipped days and saved noon.");
            Require(clock.GetComponent<Weather.HavenLocalRain>() != null, "Local rain was not installed.");
            var weatherAudio = clock.GetComponent<Weather.HavenWeatherAudio>();
            Require(weatherAudio && weatherAudio.RainSource && weatherAudio.WindSource && weatherAudio.RainSource.isPlaying && weatherAudio.WindSource.isPlaying,
                "Weather audio voices did not start.");
            DradeRa.UI.DradeRaplayHud hud = UnityEngine.Object.FindFirstObjectByType<DradeRa.UI.DradeRaplayHud>();
            Require(hud != null, "Shipping calendar HUD missing.");
            // Real-time waits are used because gameplay time is paused around the calendar.
            Time.timeScale = 1f; yield return new WaitForSecondsRealtime(5f);
            hud.SetCalendarOpen(true); Require(Time.timeScale == 0f, "Calendar did not pause gameplay.");
            yield return new WaitForSecondsRealtime(.5f);
            Require(clock.CalendarDate.TotalDays == 48, "Date advanced while calendar paused.");
            yield return new WaitForEndOfFrame(); ScreenCapture.CaptureScreenshot(Path.Combine(output, "Calendar-Native.png"));
            yield return new WaitForSecondsRealtime(.5f); hud.SetCalendarOpen(false); Require(Time.timeScale == 1f, "Calendar did not restore gameplay time.");
            // Setting the hour just before midnight lets normal time cross into day 49. The loop
            // gives up after ten real seconds, and the next check then fails.
            int midnightEvents = 0; clock.NewDay += date => ++midnightEvents; clock.SetTimeOfDay(23.999f);
            float deadline = Time.realtimeSinceStartup + 10f; while (clock.CalendarDate.TotalDays == 48 && Time.realtimeSinceStartup < deadline) yield return null;
            Require(clock.CalendarDate.TotalDays == 49 && midnightEvents == 1, "Natural midnight failed to emit exactly one date event."); DradeRaSave.SaveWorldClock(clock.NormalizedTime, 49, true);
            File.WriteAllText(Path.Combine(output, "Result.txt"), "PASS: isolated existing-save migration; 37 ordered skipped dates; season/year rollover; independent lunar audit; shipping-scene reload; calendar pause/resume; natural midnight; weather installation and stable forecast after skipped days, flush and reload. Native calendar capture is a controlled fixture, not a manual input test.\n");
        }
        /// <summary>
        /// Meant to run as two processes. Write mode resumes day 11 through the menu, reaches day
        /// 49 by skipping 37 days and crossing midnight, then returns to the menu. Read mode
        /// relaunches and confirms day 49, Year 2 Day 2, and an hour just after midnight.
        /// </summary>
        IEnumerator VerifyPersistence(bool readExisting)
        {
            BrandedLoadingScreen menu = FindFirstObjectByType<BrandedLoadingScreen>();
            Require(menu && DradeRaSave.HasSave, "Saved-game resume menu missing.");
            // Checked before resuming, so only the previous process can have written day 49.
            if (readExisting) { Require(DradeRaSave.TryLoadWorldClock(out float savedHour, out int savedDay) && savedDay == 49, "Previous process did not persist its Spring 2 Year 2 date."); }
            // Waits up to 60 real seconds for an active clock, then one more frame before freezing
            // time.
            menu.ResumeGame(); float deadline = Time.realtimeSinceStartup + 60f;
            while (!Atmosphere.FantasyDayNightController.Active && Time.realtimeSinceStartup < deadline) yield return null; yield return null;
            Time.timeScale = 0f;
            Atmosphere.FantasyDayNightController clock = Atmosphere.FantasyDayNightController.Active;
            Require(clock, "Menu resume did not load the shipping clock.");
            if (readExisting)
            {
                Require(clock.ElapsedGameDays == 49 && clock.CalendarDate.Year == 2 && clock.CalendarDate.Day == 2, "Full process relaunch reset saved day/year.");
                Require(clock.CurrentHour >= 0f && clock.CurrentHour < .1f, "Full process relaunch did not resume the saved solar time.");
            }
            else
            {
                Require(clock.ElapsedGameDays == 11, "Initial isolated date was not restored.");
                // Switches to another save owner and writes day 17, then fires the old clock's
                // private focus-loss handler by reflection. The save must still hold day 17 at
                // 0.3, so one owner's clock cannot overwrite another's save.
                DradeRaSave.BeginIsolatedContractTest("HavenCalendarOtherOwner");
                DradeRaSave.ClearKnownProgress(); DradeRaSave.SaveWorldClock(.3f, 17, true);
                typeof(Atmosphere.FantasyDayNightController).GetMethod("OnApplicationFocus",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(clock, new object[] { false });
                Require(DradeRaSave.TryLoadWorldClock(out float protectedHour, out int protectedDay) && protectedDay == 17 && Mathf.Abs(protectedHour - .3f) < .0001f,
                    "An old clock overwrote a different save owner during focus loss.");
                // Clears the other owner's progress before switching back to this run's owner.
                DradeRaSave.ClearKnownProgress(); DradeRaSave.BeginIsolatedContractTest("HavenCalendarReview");
                clock.AdvanceCalendarDays(37); clock.SetTimeOfDay(23.999f); Time.timeScale = 1f;
                deadline = Time.realtimeSinceStartup + 10f; while (clock.ElapsedGameDays == 48 && Time.realtimeSinceStartup < deadline) yield return null;
                Time.timeScale = 0f;
                Require(clock.ElapsedGameDays == 49 && clock.CalendarDate.Year == 2 && clock.CalendarDate.Day == 2, "Natural midnight did not reach Spring 2 Year 2.");
            }
            DradeRa.UI.DradeRaplayHud hud = FindFirstObjectByType<DradeRa.UI.DradeRaplayHud>();
            Require(hud != null, "Gameplay pause menu missing.");
            // Invokes the HUD's private ExitToMainMenu by reflection, then waits up to 60 real
            // seconds for the menu to exist again.
            typeof(DradeRa.UI.DradeRaplayHud).GetMethod("ExitToMainMenu",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(hud, null);
            deadline = Time.realtimeSinceStartup + 60f;
            while (!FindFirstObjectByType<BrandedLoadingScreen>() && Time.realtimeSinceStartup < deadline) yield return null; yield return null;
            Require(DradeRaSave.TryLoadWorldClock(out float savedTime, out int finalDay) && finalDay == 49, "Return to menu reset or failed to persist the date.");
            // The saved normalized time must still sit just after midnight, where the rollover
            // left it.
            Require(savedTime >= 0f && savedTime < .005f, "Return to menu changed saved solar time.");
            File.WriteAllText(Path.Combine(output, "Result.txt"), readExisting
                ? "PASS full process relaunch through actual ResumeGame; Spring 2 Year 2 and solar time restored; actual pause-menu return preserved date. Isolated save only.\n"
                : "PASS actual ResumeGame; year boundary and natural midnight; actual pause-menu return and process quit persisted Spring 2 Year 2. Run read mode in a second process. Isolated save only.\n");
        }
        /// <summary>
        /// Every check throws, so Start can record the failure and end the run.
        /// </summary>
        static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    }
}
