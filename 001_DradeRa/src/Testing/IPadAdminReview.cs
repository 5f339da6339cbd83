/*
 * Runs an automated review of the admin tools on the device when asked to at launch. A hook that
 * runs before any scene loads decides whether the review was requested, points saves at a
 * throwaway scope and spawns a persistent host object. The host's Start coroutine loads the
 * gameplay scene and walks through jumps, age changes and menu actions. Each step writes a PASS or
 * FAIL line to checks.txt in the output folder, and the first failure throws, which ends the
 * coroutine before the closing COMPLETE line is written. The save scope must be switched before
 * the scene loads so gameplay writes land in it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environments;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Testing
{
    /// <summary>
    /// Native iPad review driver. It stays inert unless a launch argument or, in iOS debug
    /// builds, a request marker file starts it, and all save writes go to an isolated scope.
    /// </summary>
    public sealed class IPadAdminReview:MonoBehaviour
    {
        /// <summary>
        /// Set once by Bootstrap; when false, no host object is created and nothing else here runs.
        /// </summary>
        static bool requested;
        /// <summary>
        /// Folder for checks.txt and the screenshot: the argument after -ipadAdminReview, or else a
        /// folder under persistent data.
        /// </summary>
        static string output;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap()
        {
            string[] c=System.Environment.GetCommandLineArgs();
            int i=Array.IndexOf(c,"-ipadAdminReview");
            string marker=Path.Combine(Application.persistentDataPath,
                "ipad-admin-review.request");
            // The marker file only counts in iOS debug builds, while the command-line flag works
            // on any platform.
            requested=i>=0||(Debug.isDebugBuild&&
                Application.platform==RuntimePlatform.IPhonePlayer&&File.Exists(marker));
            if(!requested) return;
            // The marker is removed as soon as it is honoured, so one marker triggers one review
            // and the next launch starts normally.
            if(File.Exists(marker)) File.Delete(marker);
            // If the flag is the last argument there is no path after it, so the default folder is
            // used.
            output=i>=0&&i+1<c.Length?c[i+1]:
                Path.Combine(Application.persistentDataPath,"ipad-admin-review");
            Directory.CreateDirectory(output);
            // A fresh GUID per run gives each review its own save scope, so earlier runs leave no
            // state behind.
            DradeRaSave.BeginIsolatedContractTest("IPadAdminReview."+
                Guid.NewGuid().ToString("N"));
            GameObject probe=new("iPad admin isolated review");
            // Start itself loads a new scene, which would otherwise destroy this host partway
            // through the coroutine.
            UnityEngine.Object.DontDestroyOnLoad(probe);
            probe.AddComponent<IPadAdminReview>();
        }

        void Check(bool condition,string label)
        {
            string path=Path.Combine(output,"checks.txt");
            File.AppendAllText(path,(condition?"PASS ":"FAIL ")+label+"\n");
            // Throwing after logging stops the whole review at the first failure, so checks.txt
            // ends with the failing label.
            if(!condition) throw new InvalidOperationException(label);
        }

        IEnumerator Start()
        {
            yield return null;
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            // This real-time wait ignores timeScale and gives the scene time to settle before the
            // admin service is read.
            yield return new WaitForSecondsRealtime(6f);

            SuperAdminTools service=SuperAdminTools.Active;
            Check(service!=null,"admin service attached in authoritative scene");
            // The key must carry the contract-test prefix, which shows that writes go to the
            // isolated scope.
            Check(DradeRaSave.Key("admin-proof").StartsWith(
                "DradeRa.ContractTest.",StringComparison.Ordinal),
                "save scope isolated before gameplay writes");
            // Snapshots completion of 30 mission ids (three prefixes numbered 01 to 10, e.g.
            // lagoonveil-07) so each later jump can be shown to leave them unchanged.
            Dictionary<string,bool> receipts=Enumerable.Range(1,10)
                .SelectMany(i=>new[]{"bamboohush-"+i.ToString("00"),
                    "lagoonveil-"+i.ToString("00"),"cloudfern-"+i.ToString("00")})
                .ToDictionary(id=>id,MissionTimelineController.IsComplete);

            service.JumpTo("Haven");
            while(service.IsJumping) yield return null;
            yield return new WaitForSecondsRealtime(3f);
            WowDragonController motion=service.GetComponent<WowDragonController>();
            Check(motion.IsOnGround,"player settles on Haven dry ground");
            // Every stage is applied in turn with a one-second wait before the animator check;
            // afterwards the player is put back to Adolescent.
            foreach(DragonetteDevelopmentStage stage in Enum.GetValues(typeof(DragonetteDevelopmentStage)))
            {
                Check(service.SetPlayerAge(stage),"player age "+stage);
                yield return new WaitForSecondsRealtime(1f);
                Check(motion.visualAnimator&&motion.visualAnimator.isActiveAndEnabled,
                    "active native player animator "+stage);
            }
            Check(service.SetPlayerAge(DragonetteDevelopmentStage.Adolescent),"restore player age");

            DragonetteStageResolver[] residents=
                UnityEngine.Object.FindObjectsByType<DragonetteStageResolver>(
                    FindObjectsInactive.Include,FindObjectsSortMode.None);
            // The count must be exactly seven, and inactive residents are included in the search.
            Check(residents.Length==7,"all seven named residents available");
            foreach(DragonetteStageResolver resident in residents)
            {
                DragonetteDevelopmentStage original=resident.CurrentStage;
                DragonetteRecoveryController recovery=
                    resident.GetComponent<DragonetteRecoveryController>();
                // The current stage and saved residence are recorded first, so the override can be
                // shown not to overwrite them.
                bool savedResidence=recovery.HasSavedResidence;
                foreach(DragonetteDevelopmentStage stage in Enum.GetValues(typeof(DragonetteDevelopmentStage)))
                {
                    resident.SetAdminReviewStage(stage);
                    yield return null;
                    Check(resident.CurrentStage==stage&&resident.GetComponent<
                        DragonetteLifeStageVisuals>().AppliedStage==stage,resident.name+" age "+stage);
                }
                // Passing null clears the review override; the check then expects the values
                // recorded before the loop.
                resident.SetAdminReviewStage(null);
                Check(resident.CurrentStage==original&&recovery.HasSavedResidence==
                    savedResidence,"restored saved age and residence "+resident.name);
            }

            DradeRaplayHud.OpenSuperAdmin();
            yield return null;
            // The panel was opened a frame earlier so that it appears in the screenshot.
            ScreenCapture.CaptureScreenshot(Path.Combine(output,"admin-settings.png"));

            foreach(string island in SuperAdminTools.Destinations)
            {
                service.JumpTo(island);
                while(service.IsJumping) yield return null;
                // Status must begin with "At " and the island name, e.g. "At Haven"; the full
                // status goes into the label for diagnosis.
                Check(service.Status.StartsWith("At "+island,StringComparison.Ordinal),
                    "supported jump "+island+": "+service.Status);
                DradeRaplayHud hud=UnityEngine.Object.FindObjectsByType<DradeRaplayHud>(
                    FindObjectsSortMode.None).First();
                // The pause menu is closed through a non-public method found by reflection, so
                // renaming SetPauseMenuOpen breaks this lookup at run time.
                typeof(DradeRaplayHud).GetMethod("SetPauseMenuOpen",
                    BindingFlags.Instance|BindingFlags.NonPublic)
                    .Invoke(hud,new object[]{false});
                // Eight real seconds let the player land before the grounded, flying and swimming
                // states are checked.
                yield return new WaitForSecondsRealtime(8f);
                Check(motion.IsOnGround&&!motion.IsFlying&&!motion.IsSwimming,
                    "dry stable landing "+island);
                Check(receipts.All(pair=>MissionTimelineController.IsComplete(pair.Key)==pair.Value),
                    "island jump leaves mission receipts unchanged "+island);
                // Reads the non-public adminVisitRequested flag on every streamer; any that is
                // still true after the jump fails the check.
                FieldInfo pin=typeof(IslandSceneStreamer).GetField("adminVisitRequested",
                    BindingFlags.Instance|BindingFlags.NonPublic);
                Check(UnityEngine.Object.FindObjectsByType<IslandSceneStreamer>(FindObjectsSortMode.None)
                    .All(streamer=>!(bool)pin.GetValue(streamer)),
                    "temporary streaming pins released "+island);
                // Reopens the admin panel, closed above with the pause menu, before the next
                // destination.
                DradeRaplayHud.OpenSuperAdmin();
            }
            service.JumpTo("Haven");
            while(service.IsJumping) yield return null;
            // Reached only when every check passed; native is true outside the editor.
            File.AppendAllText(Path.Combine(output,"checks.txt"),"COMPLETE native="+
                (!Application.isEditor).ToString()+" realSavesUntouched=True\n");
            Debug.Log("IPAD_ADMIN_REVIEW pass=True output="+output);
            // The app quits with exit code 0 only when -adminReviewQuit was passed; otherwise it
            // keeps running.
            if(Array.IndexOf(System.Environment.GetCommandLineArgs(),"-adminReviewQuit")>=0)
                Application.Quit(0);
        }
    }
}
