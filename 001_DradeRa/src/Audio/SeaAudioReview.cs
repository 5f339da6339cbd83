/*
 * Runs an automated sea ambience check when the game is started with the review flag, writing
 * results to the directory given after the flag. A bootstrap object survives scene loads and steps
 * through a scripted sequence: it freezes gameplay, moves the camera to shore, high-altitude,
 * inland and harbour spots, changes audio settings and pausing, and checks the sea source after
 * each wait. Each passed check is logged and collected, and the first failed check throws, which
 * ends the run with a failure file and exit code 1. In both cases, the earlier ambience and music
 * settings are restored and saved before quitting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DradeRa.Atmosphere;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;

namespace DradeRa.Audio
{
    /// <summary>Unity batch contract for actual listener-side sea playback.</summary>
    public sealed class SeaAudioReview : MonoBehaviour
    {
        /// <summary>
        /// Command-line switch that enables the review; the argument after it is the output
        /// directory.
        /// </summary>
        const string Flag = "-seaAudioReview";
        string directory;
        /// <summary>
        /// Player audio settings captured before the run and written back afterwards.
        /// </summary>
        float oldVolume; bool oldMute, oldMusicMute;
        readonly List<string> evidence = new List<string>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            // Without the flag, no review object is created and no isolated test is started.
            if (!System.Environment.GetCommandLineArgs().Contains(Flag)) return;
            DradeRaSave.BeginIsolatedContractTest("SeaAudio");
            new GameObject("Sea Audio Review").AddComponent<SeaAudioReview>();
        }

        void Awake() { DontDestroyOnLoad(gameObject); }

        IEnumerator Start()
        {
            var args = System.Environment.GetCommandLineArgs();
            directory = args[Array.IndexOf(args, Flag) + 1];
            Directory.CreateDirectory(directory);
            oldVolume = FantasyAudioSettings.AmbienceVolume;
            oldMute = FantasyAudioSettings.AmbienceMuted;
            oldMusicMute = FantasyAudioSettings.MusicMuted;
            // Nested enumerators are stepped by hand because C# forbids yield return inside a try
            // block that has a catch. MoveNext runs inside try while the yield stays outside it,
            // so an exception from any nested step is caught.
            var scenes = new Stack<IEnumerator>(); scenes.Push(Run());
            bool failed = false;
            while (scenes.Count > 0)
            {
                object item = null; bool next;
                try { if (next = scenes.Peek().MoveNext()) item = scenes.Peek().Current; }
                catch (Exception caught) { File.WriteAllText(directory + "/Failure.txt", caught.ToString()); Debug.LogException(caught); failed = true; break; }
                // A finished enumerator is popped, so its parent resumes on the next pass.
                if (!next) { scenes.Pop(); continue; }
                // An IEnumerator yielded by a step runs to completion before its parent continues;
                // any other value, such as a wait, is passed on to Unity.
                if (item is IEnumerator nested) scenes.Push(nested); else yield return item;
            }
            FantasyAudioSettings.AmbienceVolume = oldVolume;
            FantasyAudioSettings.AmbienceMuted = oldMute;
            FantasyAudioSettings.MusicMuted = oldMusicMute;
            FantasyAudioSettings.Save();
            // Result.txt is written only on success; a failure leaves Failure.txt holding the
            // exception instead.
            if (!failed) File.WriteAllText(directory + "/Result.txt", string.Join("\n", evidence));
            Application.Quit(failed ? 1 : 0);
        }

        void Check(bool value, string label)
        {
            // The label becomes the exception message, so the failing check is named in
            // Failure.txt.
            if (!value) throw new InvalidOperationException(label);
            evidence.Add(label); Debug.Log("SEA_REVIEW PASS " + label);
        }

        IEnumerator Run()
        {
            var scene = SceneManager.GetActiveScene();
            if (scene.name != "CartoonDargonVerySmall")
                yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            // Real-time waits keep counting while the time scale is 0, which the pause check
            // depends on.
            yield return new WaitForSecondsRealtime(5f);
            Time.timeScale = 1f;
            // Components are matched by type name; each match has its coroutines stopped and is
            // disabled before any checks run.
            foreach (var mission in FindObjectsByType<MonoBehaviour>())
                if (mission.GetType().Name == "MissionTimelineController")
                {
                    mission.StopAllCoroutines(); mission.enabled = false;
                }
            foreach (var canvas in FindObjectsByType<Canvas>()) canvas.enabled = false;
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player)
            {
                foreach (var dragon in player.GetComponents<WowDragonController>())
                {
                    dragon.StopAllCoroutines(); dragon.enabled = false;
                }
                var body = player.GetComponent<Rigidbody>();
                if (body) body.isKinematic = true;
            }
            var camera = Camera.main;
            // Every camera script except the URP camera data is disabled, and the camera is then
            // unparented so its world position can be set directly.
            foreach (var component in camera.GetComponents<MonoBehaviour>())
                if (component is not UniversalAdditionalCameraData)
                {
                    component.StopAllCoroutines(); component.enabled = false;
                }
            camera.transform.SetParent(null, true);
            var sea = SeaAmbienceController.Active;
            Check(sea && sea.Source && sea.Profile, "profile and runtime voice installed");
            var profile = sea.Profile;
            FantasyAudioSettings.MusicMuted = true;
            FantasyAudioSettings.AmbienceMuted = false;
            FantasyAudioSettings.AmbienceVolume = 1f;
            Check(FindObjectsByType<SeaAmbienceController>().Length == 1, "one sea controller");
            Vector3 coast;
            float distance;
            // For each of four probes, the camera is placed 2 units above the nearest shoreline
            // point. After 3 seconds the source must be playing at over .25 volume, with coast
            // distance under 4.
            foreach (var centre in new[] { new Vector3(-394f, 10.25f, -81f), new Vector3(-1000f, 10.25f, 180f), new Vector3(-1000f, 10.25f, -430f), new Vector3(-1740f, 10.25f, -90f) })
            {
                profile.TryNearest(centre, out coast, out distance);
                camera.transform.position = coast + Vector3.up * 2f;
                camera.transform.LookAt(coast + Vector3.forward * 20f);
                yield return new WaitForSecondsRealtime(3f);
                Check(sea.CoastDistance < 4f && sea.Source.volume > .25f && sea.Source.isPlaying,
                    "shoreline source playback at " + centre + " distance=" + sea.CoastDistance + " volume=" + sea.Source.volume + " playing=" + sea.Source.isPlaying + " pause=" + Time.timeScale + " scene=" + SceneManager.GetActiveScene().name + " listener=" + camera.GetComponent<AudioListener>());
            }
            Vector3 harbour; profile.TryNearest(new Vector3(-394f, 10.25f, -81f), out harbour, out distance);
            camera.transform.position = harbour + Vector3.up * 2f;
            camera.transform.LookAt(harbour + Vector3.forward * 20f);
            yield return new WaitForSecondsRealtime(3f);

            Check(profile.Surf.loadState == AudioDataLoadState.Loaded && profile.Surf.samples > 0,
                "production sea clip is loaded for silent playback review");
            var listenerSamples = new float[1024];
            float listenerPeak = 0f;
            // Sampling runs for one clip length plus 2 seconds of DSP time, capped by a real-time
            // deadline of clip length plus 12 seconds.
            var end = AudioSettings.dspTime + profile.Surf.length + 2d;
            var deadline = Time.realtimeSinceStartup + profile.Surf.length + 12f;
            int previousSample = sea.Source.timeSamples;
            bool progressed = false, wrapped = false;
            while (AudioSettings.dspTime < end && Time.realtimeSinceStartup < deadline)
            {
                int currentSample = sea.Source.timeSamples;
                progressed |= currentSample != previousSample;
                // A timeSamples value below the previous one means playback wrapped back to the
                // start of the loop.
                wrapped |= currentSample < previousSample;
                previousSample = currentSample;
                // Listener output is read every frame to keep the peak absolute amplitude.
                AudioListener.GetOutputData(listenerSamples, 0);
                foreach (float sample in listenerSamples) listenerPeak = Mathf.Max(listenerPeak, Mathf.Abs(sample));
                yield return null;
            }
            Check(AudioSettings.dspTime >= end && progressed && wrapped && sea.Source.isPlaying && sea.Source.loop,
                "actual sea playback advances through a complete loop while listener is muted");
            // Requires the global listener volume to already be zero, so the loop plays without
            // audible output.
            Check(AudioListener.volume == 0f && listenerPeak < 1e-6f,
                "test listener output remains silent peak=" + listenerPeak);
            // Renders one 1280 by 720 frame from the camera to Shore.png, then restores the camera
            // target and the active render texture and destroys the temporary textures.
            var target = new RenderTexture(1280, 720, 16);
            var oldTarget = camera.targetTexture; camera.targetTexture = target; camera.Render(); var previous = RenderTexture.active; RenderTexture.active = target; var shot = new Texture2D(1280, 720, TextureFormat.RGB24, false); shot.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0); shot.Apply(); File.WriteAllBytes(directory + "/Shore.png", shot.EncodeToPNG()); camera.targetTexture = oldTarget; RenderTexture.active = previous; Destroy(shot); Destroy(target);

            camera.transform.position = harbour + Vector3.up * 200f;
            yield return new WaitForSecondsRealtime(4f);
            Check(sea.Source.volume < .001f, "high flight fades to silence");
            Vector3 land = default; float landDistance = 0f;
            // Searches every 32 units over the drawn terrains of this scene for the point farthest
            // from the coast, skipping points whose sampled height plus 2 is below 17.
            foreach (var terrain in Terrain.activeTerrains.Where(t => t.drawHeightmap && t.gameObject.scene.name == "CartoonDargonVerySmall"))
                for (float z = 0f; z < terrain.terrainData.size.z; z += 32)
                    for (float x = 0f; x < terrain.terrainData.size.x; x += 32)
                    {
                        var point = terrain.transform.position + new Vector3(x, 0, z);
                        point.y = terrain.SampleHeight(point) + terrain.transform.position.y + 2f;
                        if (point.y < 17f) continue;
                        profile.TryNearest(point, out coast, out distance);
                        if (distance > landDistance) { landDistance = distance; land = point; }
                    }
            // The chosen point must lie beyond the profile's far distance before the camera is
            // moved there.
            Check(landDistance > profile.FarDistance, "dry inland test point exists distance=" + landDistance);
            camera.transform.position = land;
            yield return new WaitForSecondsRealtime(4f);
            Check(sea.Source.volume < .001f, "inland fades to silence");

            camera.transform.position = harbour + Vector3.up * 2f;
            yield return new WaitForSecondsRealtime(3f);
            FantasyAudioSettings.AmbienceMuted = true;
            yield return new WaitForSecondsRealtime(4f);
            Check(sea.Source.volume < .001f, "ambience mute works independently of music");
            FantasyAudioSettings.AmbienceMuted = false;
            FantasyAudioSettings.AmbienceVolume = .5f;
            yield return new WaitForSecondsRealtime(3f);
            // At ambience volume .5 the source is expected at half the profile level, within .005;
            // for example, a level of .8 gives .4.
            Check(Mathf.Abs(sea.Source.volume - profile.Level * .5f) < .005f, "ambience volume controls actual source");
            Time.timeScale = 0f;
            yield return new WaitForSecondsRealtime(4f);
            Check(sea.Source.volume < .001f, "pause fades surf");
            Time.timeScale = 1f;
            // Making ShippingOcean the active scene must silence the surf even though the camera
            // stays at the harbour.
            SceneManager.SetActiveScene(SceneManager.GetSceneByName("ShippingOcean"));
            yield return new WaitForSecondsRealtime(4f);
            Check(sea.Source.volume < .001f, "non-gameplay scene is silent");
        }
    }
}
