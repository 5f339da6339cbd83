/*
 * Derives Haven weather deterministically from a seed and the in-game clock, so the same seed and
 * time always give the same sky. Each day is split into four six-hour intervals. Forecast picks a
 * weather kind per interval from hashed rolls and seasonal weights, and TryRainWindow places a
 * rainy interval's shower at a hashed minute inside it. Evaluate combines the two into a state
 * with a smoothed cross-fade, which Rain and Wind turn into intensities, with a slow pulse on
 * rain. The summary methods scan forward to build text forecasts and cut rain around seasonal snow
 * events.
 */
using DradeRa.Calendar;
using System;
using UnityEngine;

namespace DradeRa.Weather
{
    /// <summary>
    /// Snapshot of one moment's weather: interval counts quarter-days from day zero, observedDay is
    /// the fractional day, and transition is an eased 0–1 blend from previous to current.
    /// </summary>
    [Serializable]
    public sealed class HavenWeatherState
    {
        public int version = 1;
        public int seed;
        public int daysPerSeason = 12;
        public int interval;
        public HavenWeatherKind previous;
        public HavenWeatherKind current;
        public double observedDay;
        public float transition;
    }

    public static class HavenWeatherSchedule
    {
        public const int IntervalsPerDay=4;
        /// <summary>
        /// Thirty minutes expressed in days, used as the length of every fade in and fade out.
        /// </summary>
        public const float TransitionDays=30f/1440f;

        public static HavenWeatherState Evaluate(int seed,int elapsedDays,float normalizedTime,
            int daysPerSeason=12)
        {
            // The upper bound keeps elapsedDays*4 within int range when the interval index is
            // computed.
            if(elapsedDays<0||elapsedDays>int.MaxValue/4-1)
                throw new ArgumentOutOfRangeException(nameof(elapsedDays));
            if(float.IsNaN(normalizedTime)||float.IsInfinity(normalizedTime))
                throw new ArgumentOutOfRangeException(nameof(normalizedTime));
            // Built and discarded; anything its constructor rejects for these arguments stops
            // evaluation before any forecasting.
            new HavenDate(elapsedDays,daysPerSeason);

            // Clamping below 1 keeps observedDay inside the given day. Example: day 3 at 0.6 gives
            // 3.6, and interval floor(14.4)=14.
            double observedDay=elapsedDays+Mathf.Clamp(normalizedTime,0f,.999999f);
            int interval=(int)Math.Floor(observedDay*IntervalsPerDay);
            HavenWeatherKind current=Forecast(seed,interval,daysPerSeason);
            HavenWeatherKind previous=interval==0?HavenWeatherKind.Clear
                :Forecast(seed,interval-1,daysPerSeason);
            // Rain never fades over from an earlier interval: a rainy predecessor is treated as
            // Clear, because rain fades through its own window below.
            if(Rain(previous)>0f) previous=HavenWeatherKind.Clear;
            // By default the two kinds cross-fade over the interval's first 30 minutes; at 3.6,
            // being 0.1 days past the interval start gives 4.8, which later clamps to 1.
            float transition=(float)((observedDay-(double)interval/IntervalsPerDay)/
                TransitionDays);
            // A rainy interval replaces the default fade: Clear until the window opens, a
            // 30-minute fade in from rainStart, then a fade back to Clear over the window's last
            // 30 minutes. After rainEnd the clamped transition leaves it fully Clear.
            if(TryRainWindow(seed,interval,daysPerSeason,out double rainStart,out double rainEnd))
            {
                previous=HavenWeatherKind.Clear;
                if(observedDay<rainStart)
                {
                    current=HavenWeatherKind.Clear;
                }
                else if(observedDay<rainEnd-TransitionDays)
                {
                    transition=(float)((observedDay-rainStart)/TransitionDays);
                }
                else
                {
                    previous=current;
                    current=HavenWeatherKind.Clear;
                    transition=(float)((observedDay-(rainEnd-TransitionDays))/TransitionDays);
                }
            }
            // SmoothStep eases the clamped 0–1 fraction so that fades start and end gently.
            return new HavenWeatherState
            {
                seed=seed,daysPerSeason=daysPerSeason,interval=interval,previous=previous,
                current=current,observedDay=observedDay,
                transition=Mathf.SmoothStep(0f,1f,Mathf.Clamp01(transition))
            };
        }

        /// <summary>
        /// Integer mixer whose unchecked multiplications wrap. Different salts give unrelated
        /// values for the same seed and value, one stream per decision.
        /// </summary>
        static uint Hash(int seed,int value,uint salt)
        {
            unchecked
            {
                uint x=(uint)(seed^(value*unchecked((int)0x9e3779b9))^(int)salt);
                x=(x^(x>>16))*0x7feb352d;
                x=(x^(x>>15))*0x846ca68b;
                return x^(x>>16);
            }
        }

        public static bool TryRainWindow(int seed,int interval,int daysPerSeason,
            out double start,out double end)
        {
            start=end=0d;
            if(Rain(Forecast(seed,interval,daysPerSeason))<=0f) return false;
            HavenWeatherKind kind=Forecast(seed,interval,daysPerSeason);
            // Base length is 180 minutes for a heavy shower, 120 for medium rain and 60 for light
            // rain, plus 0 to 60 hashed minutes.
            int duration=(kind==HavenWeatherKind.PassingShower?180:kind==
                HavenWeatherKind.MediumRain?120:60)+
                (int)(Hash(seed,interval,0x02e5be93u)%61u);
            // The start stays below 360-duration-59, so the window always ends at least 60 minutes
            // before its interval does. Example: a 150-minute window starts at minute 0–150 and
            // ends by minute 300.
            int startMinute=(int)(Hash(seed,interval,0x68bc21ebu)%
                (360u-duration-59u));
            start=interval/(double)IntervalsPerDay+startMinute/1440d;
            end=start+duration/1440d;
            return true;
        }

        public static HavenWeatherKind Forecast(int seed,int interval,int daysPerSeason)
        {
            if(interval<0) throw new ArgumentOutOfRangeException(nameof(interval));
            HavenDate day=new HavenDate(interval/IntervalsPerDay,daysPerSeason);
            int dryOrder=(int)Hash(seed,interval/IntervalsPerDay,0x51ed270bu)&1;
            // The day's hashed parity allows only even or only odd intervals, so two of the four
            // intervals each day are always Clear.
            if((interval&1)!=dryOrder) return HavenWeatherKind.Clear;
            int observedDay=interval/IntervalsPerDay;
            // For one day in each five-day block, chosen by hash, the single eligible interval in
            // the first half of the day is a heavy shower.
            if(interval%IntervalsPerDay<2&&observedDay%5==
                Hash(seed,observedDay/5,0x476ad91bu)%5u)
                return HavenWeatherKind.PassingShower;
            // Rolls 0–99 against cumulative bands. In Summer: 0–43 Clear, 44–73 Breezy, 74–83
            // light, 84–93 medium, 94–99 heavy. Autumn moves Clear to 0–25 and Breezy to 26–61,
            // leaving the rain bands unchanged.
            int roll=(int)(Hash(seed,interval|1,0)%100u);
            int dryWeight=day.Season==HavenSeason.Summer?44:
                day.Season==HavenSeason.Autumn?26:34;
            int breezyWeight=day.Season==HavenSeason.Autumn?36:30;
            if(roll<dryWeight) return HavenWeatherKind.Clear;
            if(roll<dryWeight+breezyWeight) return HavenWeatherKind.Breezy;
            if(roll<84) return HavenWeatherKind.LightRain;
            if(roll<94) return HavenWeatherKind.MediumRain;
            return HavenWeatherKind.PassingShower;
        }

        public static string WeatherName(HavenWeatherKind kind)=>kind switch
        {
            HavenWeatherKind.Breezy=>"Breezy",
            HavenWeatherKind.LightRain=>"Light rain",
            HavenWeatherKind.MediumRain=>"Steady rain",
            HavenWeatherKind.PassingShower=>"Heavy rain",
            _=>"Clear"
        };

        public static string NextRainSummary(HavenWeatherState state,int daysPerSeason)
        {
            if(state==null) return "Forecast unavailable";
            // Checks 33 intervals, from the current one through eight days ahead, and stops early
            // rather than overflowing the interval index.
            for(int offset=0;offset<=IntervalsPerDay*8;offset++)
            {
                if(state.interval>int.MaxValue-offset) break;
                int interval=state.interval+offset;
                if(TryRainWindow(state.seed,interval,daysPerSeason,out double start,out double end))
                {
                    // When the window overlaps the snow event of the day it starts on, rain counts
                    // from the snow's end if the snow began at or before the rain, or if the rain
                    // has begun and snow is still to come. A window that ends before that point is
                    // skipped.
                    if(HavenSeasonalSnowSchedule.TryEvent(state.seed,
                        (int)Math.Floor(start),daysPerSeason,
                        out double snowStart,out double snowEnd,out _)&&
                        snowStart<end&&snowEnd>start)
                    {
                        if(snowStart<=start||(start<=state.observedDay&&
                            snowStart>state.observedDay))
                            start=snowEnd;
                        if(start>=end) continue;
                    }
                    // Only a start after the current moment counts, so rain already falling is not
                    // reported, while a later window within eight days is.
                    if(start>state.observedDay&&start<=state.observedDay+8d)
                    {
                        int day=(int)Math.Floor(start);
                        // Minutes into the day; for example, 0.6 of a day gives 864, shown as
                        // 14:24.
                        int minute=(int)Math.Round((start-day)*1440d);
                        HavenDate date=new HavenDate(day,daysPerSeason);
                        return "Next rain: "+date+", "+(minute/60).ToString("00")+":"+
                            (minute%60).ToString("00")+" · "+
                            WeatherName(Forecast(state.seed,interval,daysPerSeason));
                    }
                }
            }
            return "No rain forecast in the next eight Haven days";
        }

        public static string ForecastDaySummary(int seed,int totalDay,int daysPerSeason=12)
        {
            System.Collections.Generic.List<(double Start,string Text)> lines=new();
            bool hasSnow=HavenSeasonalSnowSchedule.TryEvent(seed,totalDay,daysPerSeason,
                out double snowStart,out double snowEnd,out HavenSnowKind snowKind);
            // Each of the day's four intervals adds at most one window. A window that overlaps the
            // day's snow event is cut to its parts before and after the snow, and dropped if the
            // snow covers it.
            for(int slot=0;slot<IntervalsPerDay;slot++)
            {
                // checked turns an overflowing interval index into an OverflowException instead of
                // a wrapped value.
                int interval=checked(totalDay*IntervalsPerDay+slot);
                if(!TryRainWindow(seed,interval,daysPerSeason,out double start,out double end))
                    continue;
                string weather=WeatherName(Forecast(seed,interval,daysPerSeason));
                if(hasSnow&&snowStart<end&&snowEnd>start)
                {
                    if(snowStart>start)
                        lines.Add((start,TimeLabel(start)+"–"+TimeLabel(snowStart)+
                            "  "+weather));
                    if(snowEnd<end)
                        lines.Add((snowEnd,TimeLabel(snowEnd)+"–"+TimeLabel(end)+
                            "  "+weather));
                    continue;
                }
                lines.Add((start,TimeLabel(start)+"–"+TimeLabel(end)+"  "+weather));
            }
            // The snow gets its own line, and then all lines are ordered by start time.
            if(hasSnow)
                lines.Add((snowStart,TimeLabel(snowStart)+"–"+TimeLabel(snowEnd)+
                    "  "+snowKind.ToString().ToLowerInvariant()+" snow"));
            lines.Sort((a,b)=>a.Start.CompareTo(b.Start));
            // With no rain or snow, any breezy interval in the day switches the dry summary text.
            if(lines.Count==0)
            {
                for(int slot=0;slot<IntervalsPerDay;slot++)
                    if(Forecast(seed,totalDay*IntervalsPerDay+slot,daysPerSeason)==
                        HavenWeatherKind.Breezy)
                        return "Dry skies · breezy spells";
                return "Clear skies · a quiet Haven day";
            }
            return string.Join("\n",lines.ConvertAll(line=>line.Text));
        }

        public static string TimeLabel(double day)
        {
            // The fraction of the day is rounded to whole minutes; for example, 3.25 gives 360 and
            // "06:00".
            int minute=(int)Math.Round((day-Math.Floor(day))*1440d);
            return (minute/60).ToString("00")+":"+(minute%60).ToString("00");
        }

        public static float Rain(HavenWeatherKind kind)=>kind switch
        {
            HavenWeatherKind.LightRain=>.35f,
            HavenWeatherKind.MediumRain=>.65f,
            HavenWeatherKind.PassingShower=>1f,
            _=>0f
        };

        /// <summary>
        /// Medium rain and heavy showers both fall through to the default .80.
        /// </summary>
        public static float Wind(HavenWeatherKind kind)=>kind switch
        {
            HavenWeatherKind.Clear=>.15f,
            HavenWeatherKind.Breezy=>.65f,
            HavenWeatherKind.LightRain=>.40f,
            _=>.80f
        };

        public static float Rain(HavenWeatherState state)
        {
            if(state == null) return 0f;
            // Blends the two kinds' rain levels by the eased transition. While the interval's rain
            // window applies, the level is scaled by a pulse based on the time since the window
            // opened.
            float pair=Mathf.Lerp(Rain(state.previous),Rain(state.current),state.transition);
            if(pair<=0f||!TryRainWindow(state.seed,state.interval,state.daysPerSeason,
                out double start,out _))
                return pair;
            return pair*IntensityPulse(state.seed,state.interval,state.observedDay-start);
        }

        /// <summary>
        /// Returns a bounded, deterministic intensity factor between 0.72 and 1 that
        /// varies over the age of a rain event.
        /// </summary>
        public static float IntensityPulse(int seed,int eventId,double ageDays)
        {
            // A hashed phase of 0–359 degrees offsets each event's pulse differently.
            double phase=(Hash(seed,eventId,0x2918bcd3u)%360u)*Math.PI/180.0;
            // ageDays*24 is in hours, so the sine repeats every 0.8 hours, i.e. every 48 minutes.
            float wave=(float)(.5+.5*Math.Sin(ageDays*24.0*Math.PI*2.0/.8+phase));
            // Wave values at or below .20 give .72, values at or above .65 give 1, and values in
            // between ease smoothly.
            return Mathf.Lerp(.72f,1f,Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(.20f,.65f,wave)));
        }

        public static float Wind(HavenWeatherState state)
            =>Mathf.Lerp(Wind(state.previous),Wind(state.current),state.transition);
    }
}
