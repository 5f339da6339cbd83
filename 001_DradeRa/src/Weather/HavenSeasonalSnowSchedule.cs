/*
 * Computes winter snow from a seed and the calendar, with nothing stored between calls. TryEvent
 * places up to three events in each winter season, each with a kind, start and length. Evaluate
 * turns the events of the current and previous day into flurry strength and ground coverage at a
 * given time. Coverage rises over an event, holds for an hour and melts over four hours, while
 * flurry shows only in winter and fades in and out over 15 minutes.
 */
using DradeRa.Calendar;
using System;
using UnityEngine;

namespace DradeRa.Weather
{
    /// <summary>Plain-data result returned by the event-only snow schedule.</summary>
    public readonly struct HavenSeasonalSnowState
    {
        public float FlurryStrength { get; }

        /// <summary>
        /// Ground cover, kept between 0 and 1 by Evaluate.
        /// </summary>
        public float Coverage { get; }

        public HavenSeasonalSnowState(float flurry, float coverage)
        {
            FlurryStrength = flurry;
            Coverage = coverage;
        }
    }

    /// <summary>
    /// Pure Winter storm-and-melt calculation. Coverage has no daily, manual,
    /// indoor, or moon state and therefore cannot accumulate between events.
    /// </summary>
    public static class HavenSeasonalSnowSchedule
    {
        /// <summary>
        /// Event timing in day units (minutes / 1440): a 15-minute ramp, a 60-minute hold after the
        /// event, and a 240-minute melt.
        /// </summary>
        public const double RampDays = 15d / 1440d;
        public const double HoldDays = 60d / 1440d;
        public const double MeltDays = 240d / 1440d;
        public static HavenSeasonalSnowState Evaluate(int seed,
            int elapsedDays, float normalizedTime, int daysPerSeason = 12)
        {
            if (elapsedDays < 0 || elapsedDays > 536870910)
                throw new ArgumentOutOfRangeException("elapsedDays");
            if (float.IsNaN(normalizedTime) ||
                float.IsInfinity(normalizedTime))
                throw new ArgumentOutOfRangeException("normalizedTime");
            // Built only for its constructor with these arguments; the value is not kept.
            new HavenDate(elapsedDays, daysPerSeason);
            // Clamping keeps time inside elapsedDays, e.g. a normalized time of 1.0 becomes
            // elapsedDays + 0.999999.
            double time = elapsedDays + Mathf.Clamp(
                normalizedTime, 0f, 0.999999f);
            float flurry = 0f, coverage = 0f;
            // Only the previous and current day are checked. An event ends by midnight of its own
            // day, so its 300 minutes of hold and melt can reach no further than the next day.
            for (int day = Math.Max(0, elapsedDays - 1);
                day <= elapsedDays; day++)
            {
                if (!TryEvent(seed, day, daysPerSeason, out double start,
                    out double end, out HavenSnowKind kind)) continue;
                double duration = end - start;
                double age = time - start;
                // Skipped before the event starts and once the hold and melt have finished.
                if (age < 0d || age >= duration + HoldDays + MeltDays)
                    continue;
                // Flurry fades in over the first 15 minutes and out over the last 15; after the
                // event ends, release is 0.
                float attack = Smooth(age / RampDays);
                float release = Smooth((duration - age) / RampDays);
                float scale = kind == HavenSnowKind.Heavy ? 1f :
                    kind == HavenSnowKind.Medium ? 0.65f : 0.35f;
                // Flurry depends on the season of elapsedDays, while coverage still melts out
                // across a season change.
                if (new HavenDate(elapsedDays,
                    daysPerSeason).Season == HavenSeason.Winter)
                    flurry = Mathf.Max(flurry, attack * release * scale *
                        HavenWeatherSchedule.IntensityPulse(seed, day, age));
                // Coverage grows smoothly to 1 at the event's end, stays at 1 during the hold,
                // then falls to 0 over the melt; overlapping events keep the larger value.
                float cover = Smooth(age / duration);
                float retreat = 1f - Smooth((age - duration - HoldDays) /
                    MeltDays);
                coverage = Mathf.Max(coverage, cover * retreat);
            }
            return new HavenSeasonalSnowState(flurry, coverage);
        }

        public static bool TryEventStart(int seed, int totalDay,
            int daysPerSeason, out double start)
        {
            return TryEvent(seed, totalDay, daysPerSeason, out start,
                out _, out _);
        }

        public static bool TryEvent(int seed, int totalDay,
            int daysPerSeason, out double start, out double end,
            out HavenSnowKind kind)
        {
            HavenDate date = new HavenDate(totalDay, daysPerSeason);
            start = end = 0d;
            kind = HavenSnowKind.Light;
            // Events exist only in Winter; other seasons return false with zeroed outputs.
            if (date.Season != HavenSeason.Winter) return false;
            const int eventsPerSeason = 3;
            // The season is split into up to three equal ranges, e.g. 12 days gives days 0–3, 4–7
            // and 8–11; a hash of seed, year and slot picks one day in each.
            int slots = Math.Min(eventsPerSeason, daysPerSeason);
            int day = date.Day - 1;
            for (int choice = 0; choice < slots; choice++)
            {
                int first = choice * daysPerSeason / slots;
                int last = (choice + 1) * daysPerSeason / slots;
                int candidate = first + (int)(Hash(seed, date.Year, choice) %
                    (uint)(last - first));
                if (day != candidate) continue;
                // A year-wide offset is added to either choice or 2 − choice, mod 3, so whenever
                // there are three slots the three events get three different kinds.
                int intensityCycle = (int)(Hash(seed, date.Year, 20) % 3u);
                int progression = (Hash(seed, date.Year, 21) & 1u) == 0u
                    ? choice : 2 - choice;
                kind = (HavenSnowKind)((intensityCycle + progression) % 3);
                int heavyDuration = (int)(Hash(seed, date.Year,
                    30 + choice) % 61);
                // Base length of 180, 120 or 60 minutes, plus 0–60 more from the hash.
                int requestedDuration = (kind == HavenSnowKind.Heavy ? 180 :
                    kind == HavenSnowKind.Medium ? 120 : 60) +
                    heavyDuration;
                // The start minute is at most 1440 − duration, so the event ends by midnight, e.g.
                // a 240-minute event can start at minutes 0–1200.
                int startMinute = (int)(Hash(seed, date.Year, 2 + day) %
                    (uint)(1441 - requestedDuration));
                start = totalDay + startMinute / 1440d;
                end = start + requestedDuration / 1440d;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clamps to [0, 1] and applies the smoothstep 3x² − 2x³.
        /// </summary>
        private static float Smooth(double value)
        {
            float x = (float)Math.Max(0d, Math.Min(1d, value));
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Mixes seed, year and choice with wrapping integer multiplies and xor-shifts into an
        /// unsigned value used for the modulo picks above.
        /// </summary>
        private static uint Hash(int seed, int year, int choice)
        {
            unchecked
            {
                int value = seed ^ year * unchecked((int)0x9E3779B9) ^
                    choice * unchecked((int)0x85EBCA6B);
                int hash1 = ((value ^ ((int)((uint)value >> 16))) *
                    unchecked((int)0x7FEB352D));
                int hash2 = ((hash1 ^ ((int)((uint)hash1 >> 15))) *
                    unchecked((int)0x846CA68B));
                return (uint)(hash2 ^ ((int)((uint)hash2 >> 16)));
            }
        }
    }
}
