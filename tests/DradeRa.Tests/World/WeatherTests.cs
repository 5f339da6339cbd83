/*
 * Tests the Haven weather. The schedule gives the same result for the same seed, day and time;
 * snow comes only in winter, with three events each winter that end by midnight; two wet quarters
 * never follow each other within one day; and bad inputs are refused. Other tests drive a
 * FantasyDayNightController through frames and check that the HavenWeatherController, rain
 * particles and rain sound on its object follow the clock.
 */
using System;
using DradeRa.Atmosphere;
using DradeRa.Calendar;
using DradeRa.Weather;
using UnityEngine;
using Xunit;

namespace DradeRa.Tests.World
{
    [Collection("Engine")]
    public class WeatherTests : WorldEngine
    {
        [Fact]
        public void TheScheduleGivesTheSameWeatherForTheSameSeedDayAndTimeAndSnowOnlyInWinter()
        {
            for (int day = 0; day < 48; day++)
            {
                HavenWeatherState a = HavenWeatherSchedule.Evaluate(73856093, day, .6f, 12);
                HavenWeatherState b = HavenWeatherSchedule.Evaluate(73856093, day, .6f, 12);
                // Comparing the two states as JSON makes every serialised field match, rather than
                // only the references.
                Assert.Equal(JsonUtility.ToJson(a), JsonUtility.ToJson(b));
                bool snows = HavenSeasonalSnowSchedule.TryEventStart(73856093, day, 12, out _);
                // Only days outside winter are checked here, since a winter day may or may not
                // snow.
                if (new HavenDate(day, 12).Season != HavenSeason.Winter) Assert.False(snows);
            }
        }

        [Fact]
        public void TheWeatherFollowsTheClockAsFramesPass()
        {
            var clock = new GameObject("Clock").AddComponent<FantasyDayNightController>();
            // Configuring the clock puts a HavenWeatherController on the same object, and the
            // lines below rely on it.
            clock.Configure(ScriptableObject.CreateInstance<FantasyDayNightProfile>(), null, null, null);
            var weather = clock.GetComponent<HavenWeatherController>();
            Assert.NotNull(weather);
            // 5.99 hours falls just before 6, still in the first quarter of day 0, so the interval
            // is 0.
            clock.SetTimeOfDay(5.99f);
            PlayerLoopRunner.Step(1);
            Assert.Equal(0, weather.State.interval);
            clock.AdvanceCalendarDays(3);
            clock.SetTimeOfDay(14.4f);
            PlayerLoopRunner.Step(1);
            // Day 3 at 0.6 of the day is quarter 2 of day 3: interval 14.
            Assert.Equal(14, weather.State.interval);
        }

        [Fact]
        public void OnARainyQuarterRainFallsAndItsSoundPlaysAroundTheCamera()
        {
            var camera = new GameObject("Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            camera.transform.position = new Vector3(-381f, 12f, -75f);
            var clock = new GameObject("Clock").AddComponent<FantasyDayNightController>();
            clock.Configure(ScriptableObject.CreateInstance<FantasyDayNightProfile>(), null, null, null);
            var weather = clock.GetComponent<HavenWeatherController>();
            // Steps quarter by quarter and moves to the next day whenever the quarter number wraps
            // to 0. The clock is set to the middle of each quarter (3, 9, 15 or 21 hours) until
            // the rain reaches 0.3 or 400 quarters have passed.
            for (int quarter = 1; weather.RainAmount < .3f && quarter < 400; quarter++)
            {
                if (quarter % 4 == 0) clock.AdvanceCalendarDays(1);
                clock.SetTimeOfDay(quarter % 4 * 6f + 3f);
                PlayerLoopRunner.Step(1);
            }
            // Sixty more frames let rain particles spawn and the sound start before they are
            // checked.
            PlayerLoopRunner.Step(60);
            Assert.True(clock.GetComponent<HavenLocalRain>().LiveParticles > 0);
            AudioSource sound = clock.GetComponent<HavenWeatherAudio>().RainSource;
            Assert.True(sound.isPlaying && sound.volume > 0f);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(271828)]
        [InlineData(73856093)]
        public void EveryWinterHasThreeSnowEventsThatEndByMidnight(int seed)
        {
            int events = 0;
            // Searches the twelve days from 36 to 47. Exactly three of them must hold an event,
            // and an end no later than day + 1 means the event is over by that day's midnight.
            for (int day = 36; day < 48; day++)
            {
                if (!HavenSeasonalSnowSchedule.TryEvent(seed, day, 12, out double start, out double end, out HavenSnowKind kind)) continue;
                events++;
                Assert.True(start >= day && end <= day + 1);
            }
            Assert.Equal(3, events);
        }

        [Theory]
        [InlineData(5)]
        [InlineData(99)]
        public void TwoQuartersOfOneDayAreNeverWetBackToBack(int seed)
        {
            for (int interval = 0; interval < 4 * 96; interval++)
            {
                // Intervals whose position in the day is 3 are skipped, so only pairs inside one
                // day are compared; a wet last quarter may still be followed by a wet next
                // morning.
                if (interval % HavenWeatherSchedule.IntervalsPerDay == 3) continue;
                bool wet = HavenWeatherSchedule.Rain(HavenWeatherSchedule.Forecast(seed, interval, 12)) > 0f;
                bool nextWet = HavenWeatherSchedule.Rain(HavenWeatherSchedule.Forecast(seed, interval + 1, 12)) > 0f;
                Assert.False(wet && nextWet);
            }
        }

        [Theory]
        [InlineData(-1, .5f)]
        [InlineData(0, float.NaN)]
        [InlineData(0, float.PositiveInfinity)]
        public void EvaluateRefusesNegativeDaysAndTimesThatAreNotNumbers(int day, float time)
        {
            // Infinity is refused along with NaN, so a time of day must be a finite number.
            Assert.Throws<ArgumentOutOfRangeException>(() => HavenWeatherSchedule.Evaluate(1, day, time, 12));
        }

        [Theory]
        [InlineData(HavenWeatherKind.Clear, "Clear", 0f)]
        [InlineData(HavenWeatherKind.Breezy, "Breezy", 0f)]
        [InlineData(HavenWeatherKind.LightRain, "Light rain", .35f)]
        [InlineData(HavenWeatherKind.MediumRain, "Steady rain", .65f)]
        [InlineData(HavenWeatherKind.PassingShower, "Heavy rain", 1f)]
        public void EachKindHasItsNameAndRainLevel(HavenWeatherKind kind, string name, float rain)
        {
            // PassingShower is named "Heavy rain" and gives the full rain level of 1, while Clear
            // and Breezy give none.
            Assert.Equal(name, HavenWeatherSchedule.WeatherName(kind));
            Assert.Equal(rain, HavenWeatherSchedule.Rain(kind));
        }
    }
}
