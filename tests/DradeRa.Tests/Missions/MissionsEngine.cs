using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Tests.Missions
{
    /// <summary>
    /// Each test starts from a reset engine, a temp persistent-data folder and an isolated save
    /// scope. The gameplay scene is empty here, so a test puts in it what it needs.
    /// </summary>
    public abstract class MissionsEngine : IDisposable
    {
        protected const string GameplayScene = "CartoonDargonVerySmall";

        protected MissionsEngine()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dradera-missions-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            System.Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", folder);
            PlayerLoopRunner.Reset();
            DradeRaSave.BeginIsolatedContractTest("Missions-" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            PlayerLoopRunner.Reset();
            DradeRaSave.EndIsolatedContractTest();
        }

        /// <summary>Loads the gameplay scene holding what <paramref name="build"/> puts in it.</summary>
        protected static void LoadGameplayScene(Action<Scene> build)
        {
            PlayerLoopRunner.SceneContents[GameplayScene] = build;
            SceneManager.LoadScene(GameplayScene);
            PlayerLoopRunner.Step();
        }

        protected static GameObject Player(Vector3 position)
        {
            var player = new GameObject("Dragon") { tag = "Player" };
            player.transform.position = position;
            return player;
        }

        /// <summary>Runs a [RuntimeInitializeOnLoadMethod] bootstrap of a game class, as the start does.</summary>
        protected static void RunBootstrap(Type type, string method) =>
            type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, null);

        protected static void Call(object target, string method, params object[] arguments) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, arguments);

        protected static bool StepUntil(Func<bool> condition, int frames = 600)
        {
            for (int i = 0; i < frames && !condition(); i++) PlayerLoopRunner.Step();
            return condition();
        }
    }
}
