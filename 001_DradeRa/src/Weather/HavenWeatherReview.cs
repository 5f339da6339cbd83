/*
 * Runs a command-line review of the Haven weather: it isolates saves, seeds a chosen forecast,
 * loads the Haven scene and plays scripted checks of rain, snow, audio, geometry layers or journal
 * pages, writing PNG captures plus a text log. Install runs before the first scene loads, picks a
 * seed, writes clock and weather state into the isolated saves, and creates a persistent object
 * that holds the output directory. Start picks one scenario coroutine and steps it by hand through
 * a stack, so nested coroutines run inline and any exception ends the run. Each Check either
 * throws, which produces Failure.txt and exit code 1, or appends a PASS line to the evidence list
 * that becomes Result.txt. Audio settings are recorded before the scenario and restored after it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Audio;
using DradeRa.Persistence;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace DradeRa.Weather
{
    public sealed class HavenWeatherReview : MonoBehaviour
    {
        /// <summary>
        /// Without this switch Install returns at once; the argument after it is the output
        /// directory.
        /// </summary>
        public const string Flag="-havenWeatherReview";
        /// <summary>
        /// Selects both the seed search in SelectIntensitySeed and the RunIntensity scenario.
        /// </summary>
        private const string IntensityFlag="-havenPrecipitationIntensityOnly";
        /// <summary>
        /// Install assigns directory right after AddComponent, before Start reads it; the old*
        /// fields hold the audio settings that Start restores at the end.
        /// </summary>
        string directory; float oldVolume; bool oldMute, oldMusic;
        /// <summary>
        /// Collects PASS, CAPTURE, MEASURE and RENDERER lines; it is written to Result.txt only if
        /// no step failed.
        /// </summary>
        private readonly List<string> evidence=new List<string>();
        /// <summary>
        /// Linear search over seeds 1 to 1,000,000 for the first seed with a full passing shower on
        /// day 0 at both 9:00 and 21:00 and light rain at 9:00 on some day from 1 to 11.
        /// RunIntensity depends on that light-rain day existing, because its First call would throw
        /// otherwise.
        /// </summary>
        private static int SelectIntensitySeed()
        {
            for(int seed=1;seed<=1000000;seed++)
            {
                if(FullHeavyRain(seed,0,9f)&&FullHeavyRain(seed,0,21f)&&
                   Enumerable.Range(1,11).Any(d=>LightRainAtNine(seed,d)))return seed;
            }
            // Raised from Install, before any scene has loaded, so no scenario starts.
            throw new InvalidOperationException("No bounded saved-calendar precipitation review seed found.");
        }
        /// <summary>
        /// The hour is converted to a fraction of the day by dividing by 24. A second sample 0.15
        /// hour (9 minutes) later must also be full, so the shower is not just peaking at the
        /// sampled instant. For example, hour 9 samples .375 and .38125.
        /// </summary>
        private static bool FullHeavyRain(int seed,int day,float hour)
        {
            var a=HavenWeatherSchedule.Evaluate(seed,day,hour/24f);
            var b=HavenWeatherSchedule.Evaluate(seed,day,(hour+.15f)/24f);
            return a.current==HavenWeatherKind.PassingShower&&HavenWeatherSchedule.Rain(a)>.99f&&
                   HavenWeatherSchedule.Rain(b)>.99f;
        }
        /// <summary>
        /// .375 is 9/24 and .38125 is 9.15/24, the same 0.15-hour pair that FullHeavyRain uses at
        /// 9:00; the rain must exceed one third at both points.
        /// </summary>
        private static bool LightRainAtNine(int seed,int day)
        {
            var a=HavenWeatherSchedule.Evaluate(seed,day,.375f);
            var b=HavenWeatherSchedule.Evaluate(seed,day,.38125f);
            return a.current==HavenWeatherKind.LightRain&&HavenWeatherSchedule.Rain(a)>.33f&&
                   HavenWeatherSchedule.Rain(b)>.33f;
        }
        /// <summary>
        /// Scans days 36 to 47 (day mode) or 84 to 95 (night mode) and returns the first day with a
        /// heavy snow event that reaches full flurry strength at the sample hour and 0.15 hour
        /// later; returns -1 when no day qualifies. Day mode also requires a start between 12:00
        /// and 16:00 with no rain just after the start. Night mode requires a start between 18:00
        /// and 20:00.
        /// </summary>
        private static int SnowEvent(int seed,bool night)
        {
            int first=night?84:36,last=night?96:48;
            for(int day=first;day<last;day++)
                if(HavenSeasonalSnowSchedule.TryEventStart(seed,day,12,out double start))
                {
                    // start is measured in days, so the fractional part times 24 gives the hour of
                    // day; a start of 40.55 on day 40 gives 13.2 hours.
                    float rainy=(float)((start-day)*24.0);
                    bool nightTransition=night;
                    // Rain sampled 0.1 hour after the event begins must be exactly zero; only day
                    // mode uses this.
                    bool day0=HavenWeatherSchedule.Rain(HavenWeatherSchedule.Evaluate(seed,day,(rainy+.1f)/24f))==0f;
                    HavenSeasonalSnowSchedule.TryEvent(seed,day,12,out _,out _,out var type);
                    // Night mode samples at the fixed 21:30 that RunIntensity later sets; day mode
                    // samples half an hour after the start, matching dayHour+.5 in RunIntensity.
                    float hour=nightTransition?21.5f:rainy+.5f;
                    bool heavy=type==HavenSnowKind.Heavy&&
                        HavenSeasonalSnowSchedule.Evaluate(seed,day,hour/24f).FlurryStrength>.99f&&
                        HavenSeasonalSnowSchedule.Evaluate(seed,day,(hour+.15f)/24f).FlurryStrength>.99f;
                    if(heavy&&(nightTransition?rainy>=18f&&rainy<=20f:rainy>=12f&&rainy<=16f&&day0))return day;
                }
            return -1;
        }
        /// <summary>
        /// Rain phase: heavy rain by day and at two lunar days, a roof test, then the saved
        /// light-rain day. Snow phase: switches to a seed that has both snow events, checks the
        /// light ramp, then heavy snow by day with a roof test, then heavy snow at night.
        /// </summary>
        private IEnumerator RunIntensity()
        {
            // Unity ignores targetFrameRate while vSync is on, so vSync is turned off to make the
            // 15 fps cap hold for the particle counts and the frame timings logged as
            // targetFps=15.
            QualitySettings.vSyncCount=0;
            Application.targetFrameRate=15;
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(5f);
            var clock=FantasyDayNightController.Active;
            var weather=clock.GetComponent<HavenWeatherController>();
            var rain=clock.GetComponent<HavenLocalRain>();
            var snow=clock.GetComponent<HavenLocalSnow>();
            var profile=Resources.Load<HavenWeatherProfile>("HavenWeatherProfile");
            Check(weather&&rain&&snow&&profile,"actual shipping precipitation components/profile exist");
            // The controller's seed comes from the weather state that Install saved.
            int seed=weather.State.seed;
            var camera=FreezeGameplayForReview();
            var open=new Vector3(-400f,14f,-103f);
            camera.transform.position=open;camera.transform.LookAt(new Vector3(-382f,16f,-75f));
            clock.SetTimeOfDay(9f);yield return new WaitForSecondsRealtime(4f);
            // Kept as the heavy-rain baseline for the light-rain comparison further down.
            int heavyRain=rain.LiveParticles;
            Check(rain.LocalRainAmount>.99f&&profile.RainEmissionRate(rain.LocalRainAmount)>850f&&
                  heavyRain>220&&heavyRain<=rain.ParticleLimit,
                "heavy rain reaches its stronger bounded field at 15 fps particles="+heavyRain);
            yield return CaptureIntensity(camera,"Rain-Heavy-Day");
            yield return MeasureIntensityFrames("Heavy rain");
            // If the child is missing, GetComponent is called on null and throws; Start then
            // records the run as a failure.
            var rainSystem=clock.transform.Find("Bounded Haven Rain").GetComponent<ParticleSystem>();
            yield return VerifyIntensityRoof(rainSystem,rain.ParticleLimit,open,2.5f,"heavy rain");
            // Lunar days 0 and 14, which Run labels new moon and full moon in its capture names.
            foreach(int lunar in new[]{0,14})
            {
                clock.SetLunarDay(lunar);clock.SetTimeOfDay(21f);
                yield return new WaitForSecondsRealtime(4f);
                Check(rain.LocalRainAmount>.99f&&rain.LiveParticles>220&&rain.LiveParticles<=rain.ParticleLimit,
                    "bounded heavy rain at lunar day "+lunar);
                yield return CaptureIntensity(camera,"Rain-Heavy-Night-"+lunar);
            }
            clock.ClearLunarDayOverride();
            // Cannot come up empty, because SelectIntensitySeed only returns seeds that have such
            // a day.
            int lightDay=Enumerable.Range(1,11).First(d=>LightRainAtNine(seed,d));
            // AdvanceCalendarDays takes a relative count, so subtracting the elapsed days moves
            // the clock to the absolute target day.
            clock.AdvanceCalendarDays(lightDay-clock.ElapsedGameDays);
            clock.SetTimeOfDay(9f);yield return new WaitForSecondsRealtime(4f);
            // Light rain must have fewer than a third of the heavy-rain particles; with 300 heavy
            // particles, at most 99 light ones pass.
            Check(weather.State.current==HavenWeatherKind.LightRain&&rain.LiveParticles>0&&
                  heavyRain>rain.LiveParticles*3,
                "light rain remains visibly gentler particles="+rain.LiveParticles+" heavy="+heavyRain);
            yield return CaptureIntensity(camera,"Rain-Light-Day");
            // Both a day and a night snow event must exist for the same seed, because both are
            // used below.
            seed=Enumerable.Range(1,1000000).First(s=>SnowEvent(s,false)>=0&&
                SnowEvent(s,true)>=0);
            // The new seed's state has to be saved before Configure, which reloads the controller
            // from that saved state.
            DradeRaSave.SaveHavenWeatherState(JsonUtility.ToJson(HavenWeatherSchedule.Evaluate(
                seed,clock.ElapsedGameDays,clock.NormalizedTime)));
            weather.Configure(clock);
            int snowDay=SnowEvent(seed,false);
            // Recomputes the event start hour from the same formula that SnowEvent used to accept
            // this day.
            HavenSeasonalSnowSchedule.TryEventStart(seed,snowDay,12,out double snowStart);
            float dayHour=(float)((snowStart-snowDay)*24.0);
            clock.AdvanceCalendarDays(snowDay-clock.ElapsedGameDays);
            // 0.1 hour after the start falls on the early ramp, where flurry strength is expected
            // to stay below .7.
            clock.SetTimeOfDay(dayHour+.1f);
            var snowSystem=clock.transform.Find("Bounded Haven Flurries").GetComponent<ParticleSystem>();
            // Clearing the system first means the count reflects only 1.5 seconds of emission at
            // the ramp strength.
            snowSystem.Clear();yield return new WaitForSecondsRealtime(1.5f);
            int lightSnow=snow.LiveParticles;
            Check(lightSnow>0&&snow.LocalFlurryStrength>0f&&snow.LocalFlurryStrength<.7f&&
                  rain.LocalRainAmount<1e-3f,
                "light snowfall uses the actual saved-clock ramp without rain particles="+lightSnow);
            yield return CaptureIntensity(camera,"Snow-Light-Day");
            // Half an hour in is the point where SnowEvent already confirmed full strength.
            clock.SetTimeOfDay(dayHour+.5f);
            yield return new WaitForSecondsRealtime(8f);
            Check(snow.LocalFlurryStrength>.99f&&snow.LiveParticles>600&&snow.LiveParticles>lightSnow*3&&
                  snow.LiveParticles<=snow.ParticleLimit,
                "heavy snowfall is distinctly denser and bounded particles="+snow.LiveParticles);
            Check(rain.LocalRainAmount<1e-3f,"heavy snowfall replaces rain");
            yield return CaptureIntensity(camera,"Snow-Heavy-Day");
            yield return MeasureIntensityFrames("Heavy snow");
            // Snow waits 10.5 seconds before particles under the roof are sampled, against 2.5
            // seconds for rain.
            yield return VerifyIntensityRoof(snowSystem,snow.ParticleLimit,open,10.5f,"heavy snow");
            int nightDay=SnowEvent(seed,true);
            clock.AdvanceCalendarDays(nightDay-clock.ElapsedGameDays);
            foreach(int lunar in new[]{0,14})
            {
                clock.SetLunarDay(lunar);clock.SetTimeOfDay(21.5f);
                yield return new WaitForSecondsRealtime(8f);
                Check(snow.LocalFlurryStrength>.99f&&snow.LiveParticles>600&&
                      snow.LiveParticles<=snow.ParticleLimit,
                    "bounded heavy snowfall at lunar day "+lunar);
                yield return CaptureIntensity(camera,"Snow-Heavy-Night-"+lunar);
            }
            Check(AudioListener.volume<.0001f,"precipitation intensity review remains muted");
            clock.ClearLunarDayOverride();
        }
        /// <summary>
        /// Loads day 2 at 6.8 hours and logs the 100 largest renderers. It captures several
        /// viewpoints, then hides layers one group at a time (weather, vegetation, water, skinned
        /// meshes, everything) and restores each group after its capture.
        /// </summary>
        private IEnumerator RunGeometry()
        {
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(5f);
            var clock=FantasyDayNightController.Active;
            // Day 2 at 6.8 hours matches the clock that Install saves in geometry mode.
            clock.AdvanceCalendarDays(2-clock.ElapsedGameDays);
            clock.SetTimeOfDay(6.8f);
            var camera=FreezeGameplayForReview();
            camera.transform.position=GeometryCameraPosition();
            camera.transform.LookAt(new UnityEngine.Vector3(-381f,19f,-75f));
            // The renderer list is taken once; later filters reuse it, so renderers created after
            // this point are never toggled, and the null checks skip destroyed ones.
            var renderers=FindObjectsByType<Renderer>(FindObjectsSortMode.None);
            foreach(var r in renderers.OrderByDescending(r=>r.bounds.size.sqrMagnitude).Take(100))
            {
                string path=r.name;
                // Walks up the parents to build the full hierarchy path for the log line.
                for(var parent=r.transform.parent;parent;parent=parent.parent)path=parent.name+"/"+path;
                evidence.Add($"RENDERER {path} enabled={r.enabled} bounds={r.bounds} materials="+
                    string.Join(",",r.sharedMaterials.Where(m=>m).Select(m=>m.name+":"+m.shader.name)));
            }
            yield return CaptureIntensity(camera,"Geometry-Shore-Dawn");
            foreach(var position in new[]{new Vector3(-401f,14f,-35f),
                new Vector3(-415f,13f,-70f),new Vector3(-390f,12f,-51f),
                new Vector3(-387f,12f,-59f)})
            {
                camera.transform.position=position;
                camera.transform.LookAt(new UnityEngine.Vector3(-381f,19f,-75f));
                yield return new WaitForSecondsRealtime(1f);
                yield return CaptureIntensity(camera,"Geometry-View-"+position.x+"-"+position.z);
            }
            camera.transform.position=GeometryCameraPosition();
            camera.transform.LookAt(new UnityEngine.Vector3(-381f,19f,-75f));
            // The weather controller and the clock are turned off before the sky, particle and
            // shader weather values below are set by hand.
            clock.GetComponent<HavenWeatherController>().enabled=false;
            clock.enabled=false;
            if(RenderSettings.skybox&&RenderSettings.skybox.HasProperty("_WeatherCover"))
                RenderSettings.skybox.SetFloat("_WeatherCover",0f);
            clock.GetComponent<HavenLocalRain>().enabled=false;
            clock.GetComponent<HavenLocalSnow>().enabled=false;
            foreach(var p in clock.GetComponentsInChildren<ParticleSystem>())p.Clear();
            Shader.SetGlobalFloat("_HavenWeatherWind",.15f);
            Shader.SetGlobalFloat("_HavenSeasonalSnowAmount",0f);
            var dusting=GameObject.Find("Haven Seasonal Dusting");if(dusting)dusting.SetActive(false);
            yield return CaptureIntensity(camera,"Geometry-Without-Weather");
            // Vegetation is matched by a case-sensitive "Vegetation" in the shader name, and it is
            // re-enabled right after its capture.
            var vegetation=renderers.Where(r=>r.enabled&&r.sharedMaterials.Any(m=>
                m&&m.shader.name.Contains("Vegetation"))).ToArray();
            foreach(var r in vegetation)r.enabled=false;
            yield return CaptureIntensity(camera,"Geometry-Without-Vegetation");
            foreach(var r in vegetation)r.enabled=true;
            // Water is matched case-insensitively in shader names; the Skinned group is matched by
            // renderer type instead.
            foreach(string group in new[]{"Water","Skinned"})
            {
                var selected=renderers.Where(r=>r&&r.enabled&&(group=="Skinned"?r is SkinnedMeshRenderer:
                    r.sharedMaterials.Any(m=>m&&m.shader.name.IndexOf(group,StringComparison.OrdinalIgnoreCase)>=0))).ToArray();
                foreach(var r in selected)r.enabled=false;
                yield return CaptureIntensity(camera,"Geometry-Without-"+group);
                foreach(var r in selected)r.enabled=true;
            }
            // Turning off every remaining renderer and terrain heightmap and setting the culling
            // mask to 0 leaves only the sky; all three are restored afterwards.
            var active=renderers.Where(r=>r&&r.enabled).ToArray();
            foreach(var r in active)r.enabled=false;
            var terrains=Terrain.activeTerrains;
            foreach(var terrain in terrains)terrain.drawHeightmap=false;
            int culling=camera.cullingMask;camera.cullingMask=0;
            yield return CaptureIntensity(camera,"Geometry-Sky-Only");
            camera.cullingMask=culling;
            foreach(var r in active)r.enabled=true;
            foreach(var terrain in terrains)terrain.drawHeightmap=true;
            camera.transform.position=new UnityEngine.Vector3(-400f,14f,-103f);
            camera.transform.LookAt(new UnityEngine.Vector3(-382f,16f,-75f));
            yield return CaptureIntensity(camera,"Geometry-Open-Dawn");
            Check(AudioListener.volume==0f,"geometry review isolates saves and remains muted");
        }
        /// <summary>
        /// Reads an optional "-havenGeometryCamera x y z" triple, parsed with invariant culture so
        /// a value like "1.5" is read the same on any locale; without the flag a default position
        /// is used.
        /// </summary>
        private static Vector3 GeometryCameraPosition()
        {
            string[] args=System.Environment.GetCommandLineArgs();int i=Array.IndexOf(args,"-havenGeometryCamera");
            if(i<0)return new Vector3(-415f,13f,-70f);
            // All three coordinates need indices up to i+3; with the flag at index 1 of a 5-item
            // array, i+3 is 4, which is valid.
            if(i+3>=args.Length)throw new ArgumentException("Geometry camera needs three coordinates.");
            return new Vector3(
                float.Parse(args[i+1],global::System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(args[i+2],global::System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(args[i+3],global::System.Globalization.CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Places a 9 x 0.2 x 9 cube 3 units above the open point, waits expiry seconds, then fails
        /// if any live particle lies within the roof's footprint below its top minus 5 cm.
        /// Physics.SyncTransforms makes the new collider's position take effect at once instead of
        /// at the next physics step.
        /// </summary>
        private IEnumerator VerifyIntensityRoof(ParticleSystem system,int limit,Vector3 open,float expiry,
            string label)
        {
            var roof=GameObject.CreatePrimitive(PrimitiveType.Cube);
            roof.name="Precipitation Intensity Review Roof";
            roof.transform.position=open+Vector3.up*3.0f;roof.transform.localScale=new Vector3(9f,.2f,9f);
            Physics.SyncTransforms();
            yield return new WaitForSecondsRealtime(expiry);
            // Sized to the particle limit; GetParticles fills at most the buffer's length and
            // returns the count it wrote.
            var particles=new ParticleSystem.Particle[limit];
            int count=system.GetParticles(particles);
            var b=roof.GetComponent<Collider>().bounds;
            bool below=particles.Take(count).Any(p=>p.position.x>b.min.x&&p.position.x<b.max.x&&
                p.position.z>b.min.z&&p.position.z<b.max.z&&p.position.y<b.max.y-.05f);
            Check(!below,label+" particles stop above actual roof collision");
            UnityEngine.Object.Destroy(roof);yield return null;
        }
        /// <summary>
        /// Grabs the full game backbuffer, overlays included, after the frame is rendered, which is
        /// why it waits for end of frame. The texture is destroyed in the finally block even if
        /// writing the file throws.
        /// </summary>
        private IEnumerator CaptureIntensity(Camera camera,string name)
        {
            yield return new WaitForEndOfFrame();
            var image=ScreenCapture.CaptureScreenshotAsTexture();
            if(!image||image.width<1)throw new InvalidOperationException("No precipitation game backbuffer.");
            try
            {
                File.WriteAllBytes(Path.Combine(directory,name+".png"),image.EncodeToPNG());
                evidence.Add($"CAPTURE {name} gameBackbuffer=True {image.width}x{image.height}");
            } finally{UnityEngine.Object.Destroy(image);}
        }
        /// <summary>
        /// Records 45 unscaled frame times in milliseconds and sorts them. Index 22 is the middle
        /// of 45, the median, and index 42 is near the 95th percentile (0.95 × 44 ≈ 41.8).
        /// </summary>
        private IEnumerator MeasureIntensityFrames(string condition)
        {
            var samples=new float[45];
            for(int i=0;i<samples.Length;i++){yield return null;
                samples[i]=Time.unscaledDeltaTime*1000f;}
            Array.Sort(samples);
            evidence.Add($"MEASURE {condition} targetFps=15 medianMs={samples[22]:F2} p95Ms={samples[42]:F2}");
        }
        /// <summary>
        /// Samples a 15 × 13 grid (195 points) spanning ±6.8 by ±5.8 in the pavilion's local space,
        /// each projected onto the terrain. Every point needs a cover surface at least 3.8 × the
        /// pavilion's vertical scale above the ground. Afterwards it checks muffled rain audio
        /// inside, open rain at the approach, and captures at two lunar nights.
        /// </summary>
        private IEnumerator VerifyPavilion(Camera camera,FantasyDayNightController clock,HavenLocalRain rain,
            HavenWeatherAudio audio,float openVolume)
        {
            var pavilion=GameObject.Find("Haven Rain Pavilion").transform;
            // Picks the drawn terrain whose XZ rectangle contains the pavilion; Array.Find returns
            // null when none does, and the Check below then fails.
            var terrain=Array.Find(Terrain.activeTerrains,t=>t.drawHeightmap&&
                pavilion.position.x>=t.transform.position.x&&pavilion.position.z>=t.transform.position.z&&
                pavilion.position.x<=t.transform.position.x+t.terrainData.size.x&&
                pavilion.position.z<=t.transform.position.z+t.terrainData.size.z);
            Check(terrain,"placed pavilion has authored terrain floor");
            int covered=0;float minimum=float.MaxValue;
            // The previous setting is restored in the finally block even when a sample Check
            // throws.
            bool previous=Physics.queriesHitBackfaces;
            try
            {
                Physics.queriesHitBackfaces=true;
                for(int x=0;x<15;x++)for(int z=0;z<13;z++)
                {
                    var p=pavilion.TransformPoint(new Vector3(Mathf.Lerp(-6.8f,6.8f,x/14f),0,
                        Mathf.Lerp(-5.8f,5.8f,z/12f)));
                    // SampleHeight is relative to the terrain's origin, so the terrain's world
                    // height is added.
                    p.y=terrain.SampleHeight(p)+terrain.transform.position.y;
                    Check(rain.TryGetSurfaceHeight(p,out float coverY)&&
                        coverY-p.y>=3.8f*pavilion.lossyScale.y,$"pavilion weather-column cover {x},{z}");
                    // Because Check throws on failure, covered reaches 195 only when every sample
                    // passed.
                    minimum=Mathf.Min(minimum,coverY-p.y);covered++;
                }
            } finally{Physics.queriesHitBackfaces=previous;}
            var centre=pavilion.position;centre.y=terrain.SampleHeight(centre)+terrain.transform.position.y;
            camera.transform.position=centre+Vector3.up*1.6f;
            camera.transform.LookAt(centre+new Vector3(0,1.6f,14));
            clock.SetTimeOfDay(9);yield return new WaitForSecondsRealtime(4);
            // openVolume is the rain gain that Run measured in the open air, so under cover the
            // gain must fall below 70% of it.
            Check(rain.UnderCover&&rain.LocalRainAmount>.9f&&audio.RainSource.volume<openVolume*.7f,
                "placed pavilion attenuates Haven rain sound while the outside shower continues");
            yield return Capture(camera,directory,"Pavilion-Inside-Rain");
            camera.transform.position=pavilion.TransformPoint(new Vector3(0,2.5f,22));
            camera.transform.LookAt(centre+Vector3.up*2);
            yield return new WaitForSecondsRealtime(3);
            Check(!rain.UnderCover&&rain.LiveParticles>0,"pavilion approach retains open rain");
            yield return Capture(camera,directory,"Pavilion-Day-Rain");
            foreach(int lunar in new[]{0,14}){clock.SetLunarDay(lunar);clock.SetTimeOfDay(21);
                yield return new WaitForSecondsRealtime(4);
                yield return Capture(camera,directory,lunar==0?"Pavilion-NewMoon":"Pavilion-FullMoon");}
            clock.ClearLunarDayOverride();clock.SetTimeOfDay(9);
            // Repeats the totals mainly to log the smallest clearance found.
            Check(covered==195&&minimum>=3.8f*pavilion.lossyScale.y,
                "placed pavilion rain cover and scaled source-clearance samples="+covered+" minimum="+minimum);
        }
        /// <summary>
        /// Runs before the first scene loads, so the saved clock and weather state are already in
        /// place when the scene's controllers read them.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            string[] args=System.Environment.GetCommandLineArgs();int i=Array.IndexOf(args,Flag);
            if(i<0)return;
            if(i+1>=args.Length)throw new ArgumentException("Weather review requires an output directory.");
            // Isolation starts before anything is cleared or written. Snapshot import later
            // refuses any key that does not map under DradeRa.ContractTest.
            DradeRaSave.BeginIsolatedContractTest("HavenWeatherReview");
            DradeRaSave.ClearKnownProgress();
            // Geometry mode uses a fixed seed that a snapshot may override. Intensity mode uses
            // SelectIntensitySeed. Otherwise the first seed is taken whose day 0 has a full
            // passing shower at 9:00 (.375) and at 21:00 (.875).
            int seed=args.Contains("-havenWeatherGeometryOnly")?147712186:args.Contains(IntensityFlag)?
                SelectIntensitySeed():Enumerable.Range(1,1000000).First(s=>HavenWeatherSchedule.Evaluate(
                s,0,.375f).current==HavenWeatherKind.PassingShower&&
                HavenWeatherSchedule.Rain(HavenWeatherSchedule.Evaluate(s,0,.375f))>.99f&&
                HavenWeatherSchedule.Rain(HavenWeatherSchedule.Evaluate(s,0,.875f))>.99f);
            // The snapshot is imported only after isolation and clearing, and it may replace the
            // seed with the one in its saved weather state.
            if(args.Contains("-havenWeatherGeometryOnly"))ImportGeometrySnapshot(args,ref seed);
            bool geometry=args.Contains("-havenWeatherGeometryOnly");
            // Geometry mode starts on day 2 at 6.8 hours, stored as 6.8/24; other modes start on
            // day 0 at 9:00.
            int day=geometry?2:0;float hour=geometry?6.8f/24f:.375f;
            DradeRaSave.SaveWorldClock(hour,day,false);
            DradeRaSave.SaveHavenWeatherState(JsonUtility.ToJson(
                HavenWeatherSchedule.Evaluate(seed,day,hour)));
            // DontDestroyOnLoad keeps the runner alive through the scene loads each scenario
            // makes; the output directory is made absolute.
            var go=new GameObject("Haven Weather Review");DontDestroyOnLoad(go);
            go.AddComponent<HavenWeatherReview>().directory=Path.GetFullPath(args[i+1]);
        }
        /// <summary>
        /// Copies int, float and string entries from a JSON snapshot into the isolated prefs.
        /// </summary>
        private static void ImportGeometrySnapshot(string[] args,ref int seed)
        {
            int i=Array.IndexOf(args,"-havenSaveSnapshot");if(i<0)return;
            if(i+1>=args.Length)throw new ArgumentException("Geometry save snapshot path required.");
            var snapshot=JsonUtility.FromJson<GeometrySnapshot>(File.ReadAllText(args[i+1]));
            if(snapshot?.entries==null)throw new ArgumentException("Invalid geometry snapshot.");
            foreach(var e in snapshot.entries)
            {
                // Only keys starting with "DradeRa." or the two named keys are accepted; an empty
                // or different key aborts the whole import.
                if(string.IsNullOrEmpty(e.key)||!(e.key.StartsWith("DradeRa.",StringComparison.Ordinal)||
                    e.key=="Controller.Enabled"||e.key=="DisplayName"))
                    throw new ArgumentException("Unexpected snapshot key.");
                // Each key is mapped through DradeRaSave.Key, and the result must land under the
                // ContractTest prefix, otherwise the import stops.
                string full=DradeRaSave.Key(e.key);
                if(!full.StartsWith("DradeRa.ContractTest.",StringComparison.Ordinal))
                    throw new InvalidOperationException("Snapshot import requires isolated saves.");
                if(e.kind=="int")SyncedPlayerPrefs.SetInt(full,e.integer);
                else if(e.kind=="float")SyncedPlayerPrefs.SetFloat(full,e.number);
                else if(e.kind=="string")SyncedPlayerPrefs.SetString(full,e.text);
                else throw new ArgumentException("Unexpected snapshot value type.");
            }
            // A missing or zero seed in the imported state leaves the caller's seed unchanged.
            string state=DradeRaSave.LoadHavenWeatherState();
            var parsed=string.IsNullOrEmpty(state)?null:JsonUtility.FromJson<HavenWeatherState>(state);
            if(parsed!=null&&parsed.seed!=0)seed=parsed.seed;
        }
        IEnumerator Start()
        {
            Application.runInBackground=true;Directory.CreateDirectory(directory);
            oldVolume=FantasyAudioSettings.AmbienceVolume;
            oldMute=FantasyAudioSettings.AmbienceMuted;
            oldMusic=FantasyAudioSettings.MusicMuted;
            // Scenario priority is journal tabs, then geometry, then intensity, then the default
            // Run.
            var stack=new Stack<IEnumerator>();stack.Push(System.Environment.GetCommandLineArgs().Contains("-havenJournalTabsOnly")?RunJournalTabs():System.Environment.GetCommandLineArgs().Contains("-havenWeatherGeometryOnly")?RunGeometry():System.Environment.GetCommandLineArgs().Contains(IntensityFlag)?RunIntensity():Run());bool failed=false;
            // MoveNext is called inside try/catch because C# forbids yield return inside a try
            // block that has a catch. A nested IEnumerator is pushed and run inline, and any other
            // value, such as waits or scene loads, is handed to Unity. The first exception is
            // written to Failure.txt and stops the loop.
            while(stack.Count>0)
            {
                object value=null;bool moved;
                try{moved=stack.Peek().MoveNext();if(moved)value=stack.Peek().Current;}
                catch(Exception e){failed=true;File.WriteAllText(Path.Combine(directory,"Failure.txt"),e.ToString());Debug.LogException(e);break;}
                if(!moved){stack.Pop();continue;}
                if(value is IEnumerator nested)stack.Push(nested);else yield return value;
            }
            // Runs after success or failure alike; timeScale is reset because scenarios set it to
            // 0.
            Time.timeScale=1f;FantasyAudioSettings.AmbienceVolume=oldVolume;
            FantasyAudioSettings.AmbienceMuted=oldMute;FantasyAudioSettings.MusicMuted=oldMusic;
            FantasyAudioSettings.Save();
            if(!failed)File.WriteAllText(Path.Combine(directory,"Result.txt"),string.Join("\n",evidence));
            // Exit code 1 marks a failed run, 0 a passed one.
            Application.Quit(failed?1:0);
        }
        /// <summary>
        /// A false value throws with the label as its message, which Start writes to Failure.txt.
        /// </summary>
        void Check(bool value,string label)
        {
            if(!value)throw new InvalidOperationException(label);
            evidence.Add("PASS "+label);Debug.Log("HAVEN_WEATHER_REVIEW PASS "+label);
        }
        /// <summary>
        /// Opens the invitations page and then the weather page, checking that each pauses time and
        /// capturing each.
        /// </summary>
        private IEnumerator RunJournalTabs()
        {
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(8f);
            var timeline=FindFirstObjectByType<MissionTimelineController>();
            Check(timeline,"shipping invitations controller exists");
            DradeRaplayHud.OpenJournalPage(DradeRaplayHud.JournalPage.Invitations);
            yield return new WaitForSecondsRealtime(2f);
            Check(Time.timeScale==0f,"invitations journal pauses the saved world clock");
            yield return CaptureIntensity(Camera.main,"Journal-Invitations-Five-Tabs");
            // The invitations view is hidden before the weather page opens.
            timeline.SendMessage("Hide");
            DradeRaplayHud.OpenJournalPage(DradeRaplayHud.JournalPage.Weather);
            yield return new WaitForSecondsRealtime(2f);
            Check(Time.timeScale==0f,"weather journal pauses after invitations handoff");
            yield return CaptureIntensity(Camera.main,"Journal-Weather-Five-Tabs");
        }
        /// <summary>
        /// Default scenario on the shower seed: checks open rain, audio and wind, a temporary roof,
        /// the optional pavilion, the island Tipi, cave override, pause and lunar nights. It then
        /// checks the saved forecast, a full silent loop of the rain clip, and the forecast after a
        /// scene reload.
        /// </summary>
        IEnumerator Run()
        {
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(5f);
            var clock=FantasyDayNightController.Active;
            var weather=clock.GetComponent<HavenWeatherController>();
            var rain=clock.GetComponent<HavenLocalRain>();
            var audio=clock.GetComponent<HavenWeatherAudio>();
            Check(weather&&rain&&audio&&audio.RainSource&&audio.WindSource,"shipping weather components and audio installed");
            int seed=weather.State.seed;
            var camera=FreezeGameplayForReview();
            var open=new Vector3(-400f,14f,-103f);
            camera.transform.position=open;camera.transform.LookAt(new Vector3(-382f,16f,-75f));
            // Ambience is unmuted at full volume so the rain gain can be measured; music is muted.
            FantasyAudioSettings.AmbienceMuted=false;FantasyAudioSettings.AmbienceVolume=1f;
            FantasyAudioSettings.MusicMuted=true;
            clock.SetTimeOfDay(9f);yield return new WaitForSecondsRealtime(4f);
            bool raining=rain.LocalRainAmount>.9f&&rain.LiveParticles>0&&rain.LiveParticles<=rain.ParticleLimit;
            Check(raining,"bounded visible-field shower particles="+rain.LiveParticles);
            Check(!rain.UnderCover&&audio.RainSource.volume>.15f,"open-air rain gain and unobstructed sample");
            Check(Shader.GetGlobalFloat("_HavenWeatherWind")>.7f,"weather wind supplied to local shader mask");
            yield return Capture(camera,directory,"Day-Shower");
            // Every other source is muted so that only the two weather sources remain playing.
            foreach(var source in FindObjectsByType<AudioSource>())
                if(source!=audio.RainSource&&source!=audio.WindSource)source.mute=true;
            // The open-air gain is the baseline for the 70% thresholds under the roof and in the
            // pavilion.
            float openVolume=audio.RainSource.volume;
            var roof=GameObject.CreatePrimitive(PrimitiveType.Cube);roof.name="Weather Review Temporary Roof";
            roof.transform.position=open+Vector3.up*3;roof.transform.localScale=new Vector3(9,.2f,9);
            Physics.SyncTransforms();
            yield return new WaitForSecondsRealtime(4f);
            Check(rain.UnderCover&&audio.RainSource.volume<openVolume*.7f,
                "temporary roof detection and softer covered sound covered="+rain.UnderCover+
                " camera="+camera.transform.position+" gain="+audio.RainSource.volume+" openGain="+openVolume);
            yield return Capture(camera,directory,"Covered-Shower");
            UnityEngine.Object.Destroy(roof);yield return null;
            // The pavilion checks run only when the scene contains it.
            if(GameObject.Find("Haven Rain Pavilion"))
                yield return VerifyPavilion(camera,clock,rain,audio,openVolume);
            var tipi=GameObject.Find("Moon and Wave Tipi");
            Check(tipi,"authored island Tipi exists");
            camera.transform.position=tipi.transform.position+Vector3.forward*1.2f+Vector3.up*1.3f;
            yield return new WaitForSecondsRealtime(2f);
            Check(rain.UnderCover,"actual Tipi roof detected");
            Check(rain.LocalRainAmount<.001f,"Haven precipitation does not extend onto islands");
            camera.transform.position=open;
            clock.SetCaveOverride(true);
            yield return new WaitForSecondsRealtime(4f);
            Check(rain.LiveParticles==0&&audio.RainSource.volume<.001f&&audio.WindSource.volume<.001f,
                "cave override excludes precipitation and audio");
            clock.SetCaveOverride(false);clock.SetTimeOfDay(9f);yield return new WaitForSecondsRealtime(3f);
            // With timeScale at 0, only realtime waits still advance.
            Time.timeScale=0f;yield return new WaitForSecondsRealtime(4f);
            Check(rain.LiveParticles==0&&audio.RainSource.volume<.001f,"pause clears rain and fades sound");
            Time.timeScale=1f;
            foreach(int lunar in new[]{0,14})
            {
                clock.SetLunarDay(lunar);clock.SetTimeOfDay(21f);
                yield return new WaitForSecondsRealtime(4f);
                Check(rain.LiveParticles>0,"night precipitation at lunar day "+lunar);
                yield return Capture(camera,directory,lunar==0?"NewMoon-Rain":"FullMoon-Rain");
            }
            clock.ClearLunarDayOverride();clock.SetTimeOfDay(9f);
            // Flushing the clock must leave the saved forecast's seed and weather kind unchanged.
            DradeRaSave.SaveWorldClock(clock.NormalizedTime,clock.ElapsedGameDays,true);
            var saved=JsonUtility.FromJson<HavenWeatherState>(DradeRaSave.LoadHavenWeatherState());
            Check(saved.seed==seed&&saved.current==HavenWeatherKind.PassingShower,"clock flush preserves forecast");
            var clip=audio.RainSource.clip;
            Check(clip.loadState==AudioDataLoadState.Loaded&&clip.samples>0,
                "production rain clip is loaded for silent playback review");
            // The loop ends at one clip length plus one second of DSP time, or after a realtime
            // deadline with 10 seconds of slack, whichever comes first. The Check below requires
            // the DSP end to have been reached. wrapped is set only when timeSamples goes
            // backwards, which means the loop restarted.
            double dspEnd=AudioSettings.dspTime+clip.length+1.0;
            float deadline=Time.realtimeSinceStartup+clip.length+10f;
            float listenerPeak=0f;float[] samples=new float[1024];
            int previousSample=audio.RainSource.timeSamples;
            bool progressed=false,wrapped=false;
            while(AudioSettings.dspTime<dspEnd&&Time.realtimeSinceStartup<deadline)
            {
                int sample=audio.RainSource.timeSamples;
                progressed|=sample!=previousSample;
                wrapped|=sample<previousSample;
                previousSample=sample;
                // Only channel 0 of the listener output is sampled for the silence check.
                AudioListener.GetOutputData(samples,0);
                foreach(var value in samples)listenerPeak=Mathf.Max(listenerPeak,Mathf.Abs(value));
                yield return null;
            }
            Check(AudioSettings.dspTime>=dspEnd&&progressed&&wrapped&&
                  audio.RainSource.isPlaying&&audio.RainSource.loop,
                "actual rain playback advances through a complete loop while listener is muted");
            Check(AudioListener.volume==0f&&listenerPeak<1e-6f,
                "test listener output remains silent peak="+listenerPeak);
            // Reloading the scene proves the forecast is restored from saves rather than kept in
            // memory.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return null;
            weather=FantasyDayNightController.Active.GetComponent<HavenWeatherController>();
            Check(weather.State.seed==seed&&weather.State.current==HavenWeatherKind.PassingShower,
                "forecast restored after shipping scene reload");
            for(int i=0;i<5;i++)Check(!string.IsNullOrEmpty(HavenWeatherSchedule.ForecastDaySummary(seed,
                FantasyDayNightController.Active.ElapsedGameDays+i)),"five-day forecast row "+i);
            DradeRaplayHud.OpenJournalPage(DradeRaplayHud.JournalPage.Weather);
            yield return new WaitForSecondsRealtime(2f);
            Check(Time.timeScale==0f,"weather journal pauses the saved world clock");
            yield return CaptureIntensity(Camera.main,"Five-Day-Weather-Journal");
        }
        /// <summary>
        /// Stops and disables the mission timeline (found by type name) and the player's movement,
        /// and makes the player's body kinematic. It disables every camera behaviour except the URP
        /// camera data and this runner, then detaches the camera while keeping its world pose. A
        /// missing main camera fails the run.
        /// </summary>
        Camera FreezeGameplayForReview()
        {
            foreach(var behaviour in FindObjectsByType<MonoBehaviour>())
                if(behaviour.GetType().Name=="MissionTimelineController")
                {behaviour.StopAllCoroutines();behaviour.enabled=false;}
            var player=GameObject.FindGameObjectWithTag("Player");
            if(player)
            {
                foreach(var movement in player.GetComponents<WowDragonController>())
                {movement.StopAllCoroutines();movement.enabled=false;}
                var body=player.GetComponent<Rigidbody>();if(body)body.isKinematic=true;
            }
            var result=Camera.main;Check(result,"gameplay camera exists");
            foreach(var behaviour in result.GetComponents<MonoBehaviour>())
                if(!(behaviour is UniversalAdditionalCameraData)&&!(behaviour is HavenWeatherReview))
                {behaviour.StopAllCoroutines();behaviour.enabled=false;}
            result.transform.SetParent(null,true);return result;
        }
        /// <summary>
        /// Renders only this camera into a 1280 × 720 offscreen target, unlike CaptureIntensity's
        /// backbuffer grab. It restores the camera's previous target and the active render texture,
        /// then frees both temporary objects.
        /// </summary>
        internal static System.Collections.IEnumerator Capture(Camera camera,string directory,string name)
        {
            // Waits one frame so the changes made just before the call show up in the render.
            yield return null;
            var temporary=new RenderTexture(1280,720,24);var previous=camera.targetTexture;var active=RenderTexture.active;
            camera.targetTexture=temporary;camera.Render();RenderTexture.active=temporary;
            var image=new Texture2D(1280,720,TextureFormat.RGB24,false);image.ReadPixels(new Rect(0,0,1280,720),0,0);image.Apply();
            File.WriteAllBytes(Path.Combine(directory,name+".png"),image.EncodeToPNG());
            camera.targetTexture=previous;RenderTexture.active=active;UnityEngine.Object.Destroy(image);UnityEngine.Object.Destroy(temporary);
        }
        /// <summary>
        /// JsonUtility shapes for the geometry snapshot file.
        /// </summary>
        [Serializable] private sealed class GeometrySnapshot{public GeometryEntry[] entries;}
        /// <summary>
        /// kind chooses which of integer, number or text is read.
        /// </summary>
        [Serializable] private sealed class GeometryEntry
        {public string key,kind,text;public int integer;public float number;}
    }
}
