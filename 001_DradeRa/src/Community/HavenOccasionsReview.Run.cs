/*
 * Runs an in-scene review that loads the game scene, places the player and the dragonette whose
 * RecoveryOrder is 0 (Gale) beside the hearth, and drives Gale's birthday through choosing,
 * interruption, calendar pause, completion, saving and two scene reloads, checking each stage with
 * Require. The steps depend on each other: every check relies on the state the earlier steps left
 * behind, and after each reload the Active controllers are fetched again. Private fields and
 * methods are set through reflection to reach states that gameplay or the HUD would otherwise
 * produce. The panda helpers render diagnostic PNGs, check that skinning moves vertices, search
 * for nearby floor and log averaged frame timings.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using DradeRa.Atmosphere;
using DradeRa.Calendar;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    /// <summary>Review-only proof for the complete in-scene friend occasions.</summary>
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// Runs as one coroutine; the reflection writes, player moves and waits must stay in this
        /// order for the checks that follow them to hold.
        /// </summary>
        IEnumerator Run()
        {
            // The default single-mode load replaces the current scene; the two-second wait uses
            // real time, so it elapses whatever the time scale is.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(2f);
            // Resets the time scale to 1 so that the scaled WaitForSeconds calls later in this
            // method advance.
            Time.timeScale = 1f;
            FantasyDayNightController clock = FantasyDayNightController.Active;
            HavenOccasionController owner = HavenOccasionController.Active;
            Require(clock && owner && owner.OwnsCurrentSave, "canonical saved clock owns the occasion record");
            HavenDate date = clock.CalendarDate;
            // The loaded save must sit on day 40 and report -1 for Gale's welcome day; the reload
            // checks later require that -1 to survive.
            Require(date.TotalDays == 40 && owner.State.WelcomeTotalDays(HavenFriend.Gale) == -1,
                "older completed save retains unknown welcome history");
            // Gives every social activity controller in the scene the same fixed configuration
            // before the occasion starts.
            foreach (DragonetteSocialActivityController hearth
                in FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None))
                hearth.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);
            // Single throws unless exactly one recovery controller has RecoveryOrder 0, so the
            // scene must hold one such dragonette.
            DragonetteRecoveryController gale = Enumerable.Single(
                FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None),
                r => r.RecoveryOrder == 0);
            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            // Disables the player's controllers and makes the rigidbody kinematic so that the Move
            // placements below are not overridden by input or physics.
            foreach (WowDragonController controller in player.GetComponents<WowDragonController>())
                controller.enabled = false;
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body) body.isKinematic = true;
            // Gale's controller is disabled, and its private state is forced to ResidentResting so
            // that it counts as a resting resident.
            gale.enabled = false;
            typeof(DragonetteRecoveryController).GetField("state", Private)
                .SetValue(gale, DragonetteRecoveryState.ResidentResting);
            Transform hearthTransform = FindFirstObjectByType<HavenHearthProject>().LegacyHearthTransform;
            // Starts 5 units to the right of the hearth, then casts 30 units down from 10 above,
            // across all layers and ignoring triggers; on flat ground at y 0 the point becomes y
            // 0.005, and on a miss it keeps the hearth's height.
            Vector3 safe = hearthTransform.position + Vector3.right * 5f;
            if (Physics.Raycast(safe + Vector3.up * 10f, Vector3.down, out RaycastHit hit, 30f, ~0,
                QueryTriggerInteraction.Ignore))
                safe = hit.point + Vector3.up * 0.005f;
            Move(gale.transform, safe);
            // The player stands 2 units from Gale, close enough for company; the move to 12 units
            // later is what counts as departure.
            Move(player, safe + Vector3.right * 2f);
            // Choosing today's date as the birthday is what makes the mention read "birthday
            // today".
            HavenDate birthday = clock.CalendarDate;
            owner.State.ChooseDate(HavenFriend.Gale, HavenOccasionKind.Birthday, birthday.Season,
                birthday.Day, birthday.TotalDays, clock.DaysPerSeason);
            Require(owner.SaveChanges() && owner.OccasionMention("Gale").Contains("birthday today"),
                "chosen birthday saves and is naturally mentioned");
            var presentation = gale.GetComponent<DragonetteSocialActivityPresentation>();
            Require(presentation != null && presentation.TryGetHudPrompt(out GameplayHudPrompt actual)
                && actual.Detail.Contains("birthday today"), "actual resident HUD presents the birthday mention");
            Require(owner.TryBeginQuietCelebration(HavenFriend.Gale) && gale.IsPerformingResidentActivity,
                "explicit quiet invitation reserves actual resident activity");
            // One scaled second of company, then the player walks 12 units away and one frame
            // passes so that the controller can observe the departure.
            yield return new WaitForSeconds(1f);
            Move(player, safe + Vector3.right * 12f);
            yield return null;
            Require(!owner.IsSharingQuietCompany && !gale.IsPerformingResidentActivity
                && !owner.State.HasCelebrated(HavenFriend.Gale, birthday.Year),
                "departure releases reservation without completing the birthday");
            Move(player, safe + Vector3.right * 2f);
            Require(owner.TryBeginQuietCelebration(HavenFriend.Gale),
                "interrupted birthday remains available");
            DradeRaplayHud hud = FindFirstObjectByType<DradeRaplayHud>();
            Require(hud != null, "shipping calendar HUD exists");
            // Opens the calendar, then sets the HUD's private occasion panel and selected friend
            // directly before taking the screenshot.
            hud.SetCalendarOpen(true);
            typeof(DradeRaplayHud).GetField("occasionsOpen", Private).SetValue(hud, true);
            typeof(DradeRaplayHud).GetField("occasionFriend", Private)
                .SetValue(hud, HavenFriend.Gale);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Capture("Occasions-Calendar");
            // A vertical scroll of 210 brings the lower part of the occasion panel into view for a
            // second capture, then the scroll is reset to the top.
            typeof(DradeRaplayHud).GetField("occasionScroll", Private)
                .SetValue(hud, new Vector2(0f, 210f));
            yield return null;
            yield return Capture("Occasions-Calendar-Lower");
            typeof(DradeRaplayHud).GetField("occasionScroll", Private).SetValue(hud, Vector2.zero);
            // While the calendar is open the check expects a time scale of 0, so this wait must
            // use real time; a scaled wait would never finish during the pause.
            yield return new WaitForSecondsRealtime(8.5f);
            Require(Time.timeScale == 0f && owner.IsSharingQuietCompany
                && !owner.State.HasCelebrated(HavenFriend.Gale, birthday.Year),
                "calendar pause does not complete quiet company");
            hud.SetCalendarOpen(false);
            // After the calendar closes, 8.5 scaled seconds pass, which is more than the eight
            // seconds of company that the check expects to complete the occasion.
            yield return new WaitForSeconds(8.5f);
            Require(!owner.IsSharingQuietCompany && !gale.IsPerformingResidentActivity
                && owner.State.HasCelebrated(HavenFriend.Gale, birthday.Year),
                "eight seconds of actual company completes the occasion and releases the friend");
            Require(!owner.TryBeginQuietCelebration(HavenFriend.Gale)
                && owner.OccasionMention("Gale") == string.Empty,
                "completed year cannot repeat or keep prompting");
            // The next uncelebrated anniversary must be exactly one year later; with the birthday
            // on day 40 and a 120-day year, it must be day 160.
            Require(owner.State.NextUncelebratedAnniversary(HavenFriend.Gale,
                birthday.TotalDays, clock.DaysPerSeason) == birthday.TotalDays + clock.DaysPerYear,
                "planning after today's completion points to next year");
            // Reads the stored occasion record straight from the save instead of the in-memory
            // state, which proves that the completion was written.
            Require(HavenOccasionsState.TryRead(DradeRaSave.LoadHavenOccasionsState(), out HavenOccasionsState saved)
                && saved.HasCelebrated(HavenFriend.Gale, birthday.Year),
                "actual completion is persisted in the isolated save");
            hud.SetCalendarOpen(true);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Capture("Occasions-Completed");
            hud.SetCalendarOpen(false);
            // The gift crafting review runs here because the Workshop checks after the reload
            // depend on its crafted present and spent shells.
            yield return ReviewGiftCrafting(owner, player, safe, hud);
            // Saves the clock at the birthday's day before reloading so that the new scene
            // restores the same date.
            DradeRaSave.SaveWorldClock(clock.NormalizedTime, birthday.TotalDays, true);
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return null;
            // The controllers fetched earlier belonged to the unloaded scene, so both Active
            // references are read again.
            clock = FantasyDayNightController.Active;
            owner = HavenOccasionController.Active;
            Require(owner.State.HasCelebrated(HavenFriend.Gale, birthday.Year)
                && owner.State.WelcomeTotalDays(HavenFriend.Gale) == -1,
                "shipping scene reload retains completed birthday without fabricating a welcome");
            Require(owner.State.Workshop.HasPresent
                && owner.State.Workshop.Recipient == HavenFriend.Gale
                && owner.State.Workshop.Reason == HavenGiftReason.MusicInTheWind
                && owner.State.Workshop.MaterialCount(HavenGiftMaterial.Shell) == 0,
                "shipping scene reload retains crafted recipient and reason with materials charged once");
            // Moving ahead one year must make the birthday available again, with the celebration
            // year one past the completed one.
            clock.AdvanceCalendarDays(clock.DaysPerYear);
            Require(owner.State.AvailableCelebrationYear(HavenFriend.Gale,
                clock.CalendarDate.TotalDays, clock.DaysPerSeason) == birthday.Year + 1,
                "next annual birthday remains available after saved completion");
            // Finds Gale again in the reloaded scene and calls its private SetResident(true),
            // which performs the settling that records a welcome.
            gale = Enumerable.Single(FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None),
                r => r.RecoveryOrder == 0);
            typeof(DragonetteRecoveryController).GetMethod("SetResident", Private)
                .Invoke(gale, new object[] { true });
            // The welcome day must equal the current day, both in memory and in the save that was
            // just reloaded.
            int welcomed = clock.CalendarDate.TotalDays;
            Require(owner.State.WelcomeTotalDays(HavenFriend.Gale) == welcomed
                && HavenOccasionsState.TryRead(DradeRaSave.LoadHavenOccasionsState(), out HavenOccasionsState settled)
                && settled.WelcomeTotalDays(HavenFriend.Gale) == welcomed,
                "actual save-enabled settling transaction records its genuine welcome day");
            // A third load restores Gale's residence from the save; the check shows that this does
            // not rewrite the first welcome day.
            DradeRaSave.SaveWorldClock(clock.NormalizedTime, welcomed, true);
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return null;
            Require(HavenOccasionController.Active.State.WelcomeTotalDays(HavenFriend.Gale) == welcomed,
                "restoring residence leaves the genuine first welcome unchanged");
        }

        /// <summary>
        /// Renders the panda to an offscreen 3440x1440 target in 13 modes, writes one PNG per mode
        /// to the output folder and logs each skin's mesh details; the finally block restores every
        /// setting it changed.
        /// </summary>
        IEnumerator PandaSurfaceDiagnosis(BamboohushPandaMotion panda)
        {
            Camera camera = Camera.main;
            Vector3 position = camera.transform.position;
            Quaternion rotation = camera.transform.rotation;
            RenderTexture target = new RenderTexture(3440, 1440, 24);
            Texture2D frame = new Texture2D(3440, 1440, TextureFormat.RGB24, false);
            RenderTexture priorTarget = camera.targetTexture;
            RenderTexture priorActive = RenderTexture.active;
            SkinnedMeshRenderer[] skins = panda.GetComponentsInChildren<SkinnedMeshRenderer>();
            // Saves each skin's materials and shadow settings so they can be swapped per mode and
            // restored afterwards.
            Material[][] materials = skins.Select(s => s.sharedMaterials).ToArray();
            bool[] receive = skins.Select(s => s.receiveShadows).ToArray();
            ShadowCastingMode[] cast = skins.Select(s => s.shadowCastingMode).ToArray();
            Material flat = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            flat.SetColor("_BaseColor", Color.gray);
            // Picks, from the first skin's materials, the single base map wider than 128 pixels;
            // Single throws if none or more than one qualify.
            Texture colour = materials[0].Select(m => m.GetTexture("_BaseMap")).Single(t => t.width > 128);
            FilterMode priorFilter = colour.filterMode;
            LODGroup group = panda.GetComponent<LODGroup>();
            // LOD 0 is forced for the first three modes; the lod and side modes below change it.
            group.ForceLOD(0);
            camera.transform.position = panda.transform.position + panda.transform.forward * 2.5f
                + panda.transform.right * 1.3f + Vector3.up * 1.1f;
            camera.transform.LookAt(panda.transform.position + Vector3.up * 0.6f);
            camera.targetTexture = target;
            try
            {
                string[] modes = { "normal", "no-shadows", "flat", "lod0-point", "lod1-point", "lod2-point",
                    "lod0-bilinear", "lod1-bilinear", "lod2-bilinear", "auto-side", "lod0-side", "lod1-side",
                    "lod2-side" };
                foreach (string mode in modes)
                {
                    // For "lod1-point", mode[3] is '1', so LOD 1 is forced with point filtering
                    // and a camera 5 units in front; the filter mode then stays set for later
                    // modes until another lod mode changes it.
                    bool forcedLod = mode.StartsWith("lod");
                    if (forcedLod)
                    {
                        group.ForceLOD(mode[3] - '0');
                        colour.filterMode = mode.EndsWith("point") ? FilterMode.Point : FilterMode.Bilinear;
                        camera.transform.position = panda.transform.position + panda.transform.forward * 5f
                            + Vector3.up * 1.2f;
                        camera.transform.LookAt(panda.transform.position + Vector3.up * 0.7f);
                    }
                    // Side modes force the LOD named in the mode, or pass -1 for "auto-side" to
                    // return to automatic LOD selection, and view the panda from in front and to
                    // its right.
                    if (mode.EndsWith("side"))
                    {
                        group.ForceLOD(forcedLod ? mode[3] - '0' : -1);
                        camera.transform.position = panda.transform.position + panda.transform.forward * 5f
                            + panda.transform.right * 3f + Vector3.up * 1.6f;
                        camera.transform.LookAt(panda.transform.position + Vector3.up * 0.65f);
                    }
                    for (int i = 0; i < skins.Length; i++)
                    {
                        // Only "no-shadows" and "flat" turn shadows off, and "flat" also replaces
                        // every submesh material with the grey unlit one.
                        bool full = mode == "normal" || forcedLod || mode.EndsWith("side");
                        skins[i].receiveShadows = full;
                        skins[i].shadowCastingMode = full ? cast[i] : ShadowCastingMode.Off;
                        skins[i].sharedMaterials = mode == "flat" ? Enumerable.Repeat(flat,
                            skins[i].sharedMesh.subMeshCount).ToArray() : materials[i];
                    }
                    // Waits two frames so that the changed settings have rendered into the target
                    // before its pixels are read.
                    yield return null;
                    yield return null;
                    // ReadPixels copies from the active render texture, which is why the target is
                    // made active first.
                    RenderTexture.active = target;
                    frame.ReadPixels(new Rect(0, 0, 3440, 1440), 0, 0); frame.Apply();
                    File.WriteAllBytes(Path.Combine(output, "Panda-diagnosis-" + mode + ".png"),
                        frame.EncodeToPNG());
                    Debug.Log("PANDA_SURFACE_DIAGNOSIS mode=" + mode + " skins=" + string.Join(";",
                        skins.Select(s => s.name + ":" + s.enabled + ":" + s.sharedMesh.vertexCount
                            + ":" + s.sharedMesh.subMeshCount)));
                }
            }
            finally
            {
                // Restores the filter, materials, shadows, LOD, camera target, active texture and
                // camera pose, then frees the temporary texture and material.
                colour.filterMode = priorFilter;
                for (int i = 0; i < skins.Length; i++)
                {
                    skins[i].sharedMaterials = materials[i];
                    skins[i].receiveShadows = receive[i];
                    skins[i].shadowCastingMode = cast[i];
                }
                group.ForceLOD(-1);
                camera.targetTexture = priorTarget; RenderTexture.active = priorActive;
                camera.transform.SetPositionAndRotation(position, rotation);
                target.Release(); Destroy(target); Destroy(frame); Destroy(flat);
            }
        }

        /// <summary>
        /// Bakes each skin once, then moves the panda over six frames and bakes again; only the
        /// last bake is compared with the first. The waits grow from 0.1 to 0.6 real seconds, 2.1
        /// seconds in total.
        /// </summary>
        IEnumerator PandaSkinMotionProof(BamboohushPandaMotion panda, bool walking)
        {
            SkinnedMeshRenderer[] skins = panda.GetComponentsInChildren<SkinnedMeshRenderer>();
            Vector3[][] before = new Vector3[skins.Length][], after = new Vector3[skins.Length][];
            Mesh baked = new Mesh();
            for (int i = 0; i < skins.Length; i++)
            {
                // Each before array is sized from the shared mesh's vertex count, and the baked
                // vertices are copied into it.
                before[i] = new Vector3[skins[i].sharedMesh.vertexCount]; skins[i].BakeMesh(baked, true);
                baked.vertices.CopyTo(before[i], 0);
            }
            for (int frame = 0; frame < 6; frame++)
            {
                // When walking, each frame moves the target 0.025 along x and 0.2 along z; when
                // idle, the position is fixed and the flag is false.
                if (walking)
                    panda.SetState(new Vector3(10.25f + frame * 0.025f, 0f, -9f + frame * 0.2f),
                        true, 1.35f);
                else
                    panda.SetState(new Vector3(10.25f, 0f, -9f), false, 0f);
                yield return new WaitForSecondsRealtime((frame + 1) * 0.1f);
                for (int i = 0; i < skins.Length; i++)
                {
                    skins[i].BakeMesh(baked, true);
                    after[i] = baked.vertices;
                }
            }
            for (int i = 0; i < skins.Length; i++)
            {
                // Sums each vertex's displacement; a sum of 0.5 over 250 vertices averages 0.002
                // units, reported as 2 millimetres, which passes the 0.001 threshold.
                float delta = 0f;
                for (int vertex = 0; vertex < after[i].Length; vertex++)
                    delta += (after[i][vertex] - before[i][vertex]).magnitude;
                DradeRa.Atmosphere.BamboohushRuntime.Report("PANDA_SKIN_MOTION " + skins[i].name
                    + " averageMillimetres=" + (delta / after[i].Length * 1000f));
                Require(delta / after[i].Length > 0.001f, "the native panda skin reaches GPU skinning");
            }
            Destroy(baked);
        }

        /// <summary>
        /// Tries points 1.6 units from the given point, first toward side along x, then the
        /// opposite way, then forward and back, and returns the first ground found; with side -1
        /// the left point is tried first. If none is found, floor is the point itself and the
        /// result is false.
        /// </summary>
        static bool BamboohushNeighbourFloor(DragonetteRecoveryController resident, Vector3 point,
            int side, out Vector3 floor)
        {
            foreach (Vector3 offset in new[] { Vector3.right * side, Vector3.left * side, Vector3.forward,
                Vector3.back })
                if (resident.TryGetActivityGround(point + offset * 1.6f, out floor, 0.55f)) return true;
            floor = point; return false;
        }

        /// <summary>
        /// Over 120 frames, adds the unscaled frame time in milliseconds and, from frames that
        /// returned timing data, the CPU and GPU times. It logs the averages, with -1 when no
        /// timings were captured, along with allocated memory, whether the run is outside the
        /// editor, the screen size and the graphics device.
        /// </summary>
        IEnumerator BamboohushProfile(string state)
        {
            const int Frames = 120; double frame = 0, cpu = 0, gpu = 0; int timings = 0;
            FrameTiming[] sample = new FrameTiming[1];
            for (int i = 0; i < Frames; i++)
            {
                FrameTimingManager.CaptureFrameTimings(); yield return null;
                frame += Time.unscaledDeltaTime * 1000;
                if (FrameTimingManager.GetLatestTimings(1, sample) > 0) { timings++;
                    cpu += sample[0].cpuFrameTime; gpu += sample[0].gpuFrameTime; }
            }
            Debug.Log("BAMBOOHUSH_PROFILE state=" + state
                + " frames=" + Frames + " averageFrameMs=" + frame / Frames + " timingSamples=" + timings
                + " cpuMs=" + (timings > 0 ? cpu / timings : -1) + " gpuMs="
                + (timings > 0 ? gpu / timings : -1) + " allocatedBytes="
                + Profiler.GetTotalAllocatedMemoryLong() + " native=" + (!Application.isEditor)
                + " width=" + Screen.width + " height=" + Screen.height + " device="
                + SystemInfo.graphicsDeviceName);
        }
    }
}
