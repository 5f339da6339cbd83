/*
 * Checks the world calendar and day/night clock: how a day count and season length become a year,
 * season and day, how the clock advances with frames and raises one new-day event per day, how the
 * clock and weather state survive a scene load, how cave mode restores terrain colours, and how
 * the clock step splits a cycle between day and night. Clock tests add a FantasyDayNightController
 * to a new GameObject, often configure it with a default profile, then drive it with setters or
 * PlayerLoopRunner.Step.
 */
using DradeRa.Atmosphere;
using DradeRa.Calendar;
using DradeRa.Weather;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace DradeRa.Tests.World
{
    /// <summary>
    /// xUnit runs tests in one collection one at a time, which matters because they share the
    /// static Active clock and the saved game data.
    /// </summary>
    [Collection("Engine")]
    public class CalendarTests : WorldEngine
    {
        [Fact]
        public void DayElevenIsSpringTwelveOfYearOneAndTheClockAdvancesWithFrames()
        {
            // Days count from zero, so 11 elapsed days give Spring 12, the last day of the first
            // 12-day season.
            HavenDate date = HavenCalendarDefinition.DefaultDate(11);
            Assert.Equal((1, HavenSeason.Spring, 12), (date.Year, date.Season, date.Day));

            var profile = ScriptableObject.CreateInstance<FantasyDayNightProfile>();
            var clock = new GameObject("Clock").AddComponent<FantasyDayNightController>();
            clock.Configure(profile, null, null, null);
            // Configure registers the clock as the static Active instance.
            Assert.Same(clock, FantasyDayNightController.Active);
            float start = clock.NormalizedTime;
            PlayerLoopRunner.Step(60);
            Assert.True(clock.NormalizedTime > start);

            int newDays = 0;
            clock.NewDay += _ => newDays++;
            // Setting the clock just before midnight makes the next 60 frames cross into a new day
            // exactly once, which bumps the elapsed days, fires NewDay and writes the count to the
            // save.
            clock.SetTimeOfDay(23.999f);
            PlayerLoopRunner.Step(60);
            Assert.Equal(1, clock.ElapsedGameDays);
            Assert.Equal(1, newDays);
            Assert.True(DradeRaSave.TryLoadWorldClock(out _, out int savedDays));
            Assert.Equal(1, savedDays);
        }

        [Fact]
        public void AClockSavedAtASceneChangeReloadsWithTheWeatherSeedAndMomentItWasSavedWith()
        {
            // This clock is not configured; the test relies on it carrying a
            // HavenWeatherController that GetComponent can find.
            var clock = new GameObject("Clock").AddComponent<FantasyDayNightController>();
            clock.AdvanceCalendarDays(4);
            clock.SetTimeOfDay(12f);
            int seed = clock.GetComponent<HavenWeatherController>().State.seed;
            // The scene load takes effect on the next frame, so one Step is needed before the save
            // can be read back.
            SceneManager.LoadScene("CartoonDargonVerySmall");
            PlayerLoopRunner.Step(1);

            var saved = JsonUtility.FromJson<HavenWeatherState>(DradeRaSave.LoadHavenWeatherState());
            // A fresh controller reads its elapsed days and weather seed back from the save rather
            // than starting at zero.
            var reloaded = new GameObject("Clock").AddComponent<FantasyDayNightController>();
            Assert.Equal(4, reloaded.ElapsedGameDays);
            Assert.Equal((seed, 18), (saved?.seed, saved?.interval));
            Assert.Equal(seed, reloaded.GetComponent<HavenWeatherController>().State.seed);
        }

        [Theory]
        [InlineData(0, 1, HavenSeason.Spring, 1)]
        [InlineData(12, 1, HavenSeason.Summer, 1)]
        [InlineData(24, 1, HavenSeason.Autumn, 1)]
        [InlineData(47, 1, HavenSeason.Winter, 12)]
        [InlineData(48, 2, HavenSeason.Spring, 1)]
        [InlineData(49, 2, HavenSeason.Spring, 2)]
        public void DatesRollOverSeasonsAndYearsEveryTwelveDays(int totalDays, int year, HavenSeason season, int day)
        {
            // Worked case: 47 / 12 = 3 gives Winter, 47 % 12 + 1 = 12 gives the day, and 47 / 48 +
            // 1 = 1 gives the year; 49 % 48 = 1 gives Spring 2 of year 2.
            HavenDate date = new HavenDate(totalDays, 12);
            Assert.Equal((year, season, day), (date.Year, date.Season, date.Day));
        }

        [Theory]
        [InlineData(-1, 12)]
        [InlineData(0, 0)]
        [InlineData(0, 91)]
        public void ADateRefusesNegativeDaysAndSeasonsOutsideOneToNinety(int totalDays, int daysPerSeason)
        {
            Assert.Throws<System.ArgumentOutOfRangeException>(() => new HavenDate(totalDays, daysPerSeason));
        }

        [Fact]
        public void DatesAreEqualWhenTheirDayAndDerivedYearSeasonAndDayAgree()
        {
            // Day 11 is Spring 12 with 12- or 30-day seasons, but Autumn 2 with 5-day seasons.
            Assert.Equal(new HavenDate(11, 12), new HavenDate(11, 30));
            Assert.NotEqual(new HavenDate(11, 12), new HavenDate(11, 5));
        }

        [Fact]
        public void SkippingDaysRaisesOneEventPerDayInOrderAndRefusesOutOfRangeSkips()
        {
            var clock = new GameObject("Clock").AddComponent<FantasyDayNightController>();
            clock.Configure(ScriptableObject.CreateInstance<FantasyDayNightProfile>(), null, null, null);
            var days = new System.Collections.Generic.List<int>();
            // Each advanced day passes its date to the handler, so the list records the running
            // total after each step.
            clock.NewDay += d => days.Add(d.TotalDays);
            clock.AdvanceCalendarDays(3);
            Assert.Equal(new[] { 1, 2, 3 }, days);
            Assert.Throws<System.ArgumentOutOfRangeException>(() => clock.AdvanceCalendarDays(-1));
            // Both refused skips leave the count at 3, so a rejected skip advances nothing.
            Assert.Throws<System.ArgumentOutOfRangeException>(() => clock.AdvanceCalendarDays(4097));
            Assert.Equal(3, clock.ElapsedGameDays);
        }

        [Fact]
        public void EnteringACaveAtNightGivesTheTerrainAndItsTreesTheirFullDaylightColours()
        {
            // One layer and one white tree are enough to see whether the clock tints the terrain.
            var data = new TerrainData { terrainLayers = new[] { new TerrainLayer() } };
            data.treeInstances = new[] { new TreeInstance { color = Color.white, lightmapColor = Color.white } };
            new GameObject("Terrain").AddComponent<Terrain>().terrainData = data;
            var clock = new GameObject("Clock").AddComponent<FantasyDayNightController>();
            clock.Configure(ScriptableObject.CreateInstance<FantasyDayNightProfile>(), null, null, null);
            clock.SetTimeOfDay(0f);
            // At midnight the layer's diffuse remap is darkened below half brightness.
            Assert.True(data.terrainLayers[0].diffuseRemapMax.x < 0.5f);

            // Cave mode resets the tint to full white straight away, without waiting for the clock
            // to move.
            clock.SetCaveOverride(true);
            Assert.Equal(Vector4.one, data.terrainLayers[0].diffuseRemapMax);
            Assert.Equal((Color32)Color.white, data.treeInstances[0].color);
        }

        [Fact]
        public void ADefaultCycleSpendsThreeQuartersOfItsLengthInDaylight()
        {
            // 1920 s with 0.75 daylight: the day half (0.5 of the clock) takes 1440 s, the night half 480 s.
            Assert.Equal(0.5f / 1440f, FantasyDayNightController.CalculateClockStep(0.5f, 1f, 1920f, 0.75f), 7);
            // At 0.1 the clock is in its night half, so the same half-cycle is covered in 480 s.
            Assert.Equal(0.5f / 480f, FantasyDayNightController.CalculateClockStep(0.1f, 1f, 1920f, 0.75f), 7);
            // A daylight ratio of 1 is held to 0.95, so night still passes.
            Assert.Equal(0.5f / (1920f * 0.05f), FantasyDayNightController.CalculateClockStep(0.9f, 1f, 1920f, 1f), 6);
        }
    }
}
