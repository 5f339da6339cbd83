/*
 * Boots the player the way a fresh process start would. It checks that the game's
 * RuntimeInitializeOnLoadMethod bootstraps ran in Unity's stage order and that their count matches
 * the methods declared. It also checks that the first scene, LoadingScreen, holds an active menu
 * 60 frames later with no exception logged. The test uses its own temp persistent-data folder, and
 * its finally block resets the loop, clears the variable and deletes the folder, so later tests
 * start clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace DradeRa.Tests.Start
{
    [Collection("Engine")]
    public class PlayerStartTests
    {
        /// <summary>
        /// Lists the stages in Unity's order; each stage's position here is the sort key for the
        /// order check below.
        /// </summary>
        static readonly RuntimeInitializeLoadType[] UnityOrder =
        {
            RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad,
            RuntimeInitializeLoadType.AfterSceneLoad,
        };

        [Fact]
        public void PlayerStartRunsTheBootstrapsInUnityOrderAndOpensTheMenuScene()
        {
            string saves = Path.Combine(Path.GetTempPath(), "dradera-start-" + Guid.NewGuid().ToString("N"));
            System.Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", saves);
            PlayerLoopRunner.Reset();
            var failures = new List<string>();
            try
            {
                // Collects every exception logged during boot and the 60 frames, so that the final
                // assertion sees all of them.
                Application.logMessageReceived += (message, stack, type) => { if (type == LogType.Exception) failures.Add(message); };
                global::Player.Program.Boot();

                // Every bootstrap of the game ran once, stage by stage in Unity's order.
                List<RuntimeInitializeLoadType> stages = EngineStartup.Ran
                    .Select(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>().loadType).ToList();
                // Sorting the stages by their position in UnityOrder must leave the list
                // unchanged. [BeforeSceneLoad, AfterSceneLoad] passes, the reverse fails, and
                // because OrderBy is stable, repeated stages keep their places.
                Assert.Equal(stages.OrderBy(s => Array.IndexOf(UnityOrder, s)), stages);
                // Counts the static methods of any visibility that carry the attribute in the
                // game's assembly. DeclaredOnly stops an inherited static from being counted once
                // more on each subclass.
                int declared = typeof(BrandedLoadingScreen).Assembly.GetTypes()
                    .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    .Count(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)));
                Assert.Equal(declared, stages.Count);
                Assert.Contains(RuntimeInitializeLoadType.BeforeSceneLoad, stages);
                Assert.Contains(RuntimeInitializeLoadType.AfterSceneLoad, stages);

                // The first scene is LoadingScreen and holds the menu.
                Scene scene = SceneManager.GetActiveScene();
                Assert.Equal("LoadingScreen", scene.name);
                Assert.Equal(0, scene.buildIndex);
                Assert.Contains(scene.GetRootGameObjects(), root => root.GetComponent<BrandedLoadingScreen>() != null);

                // The assertion expects Step to report all 60 frames as run.
                Assert.Equal(60, PlayerLoopRunner.Step(60));
                BrandedLoadingScreen menu = UnityEngine.Object.FindFirstObjectByType<BrandedLoadingScreen>();
                Assert.True(menu != null && menu.isActiveAndEnabled);
                // After 60 frames with no input, the menu is still active and the scene has not
                // changed.
                Assert.Equal("LoadingScreen", SceneManager.GetActiveScene().name);
                Assert.Empty(failures);
            }
            finally
            {
                PlayerLoopRunner.Reset();
                System.Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", null);
                if (Directory.Exists(saves)) Directory.Delete(saves, true);
            }
        }
    }
}
