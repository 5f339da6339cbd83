using System;
using System.Reflection;
using DradeRa.Tests.Start;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Tests.Missions
{
    /// <summary>
    /// Each test starts from a reset engine, a temp persistent-data folder and an isolated save
    /// scope. The gameplay scene is empty here, so a test puts in it what it needs.
    /// </summary>
    public abstract class MissionsEngine : PartEngine
    {
        protected const string GameplayScene = "CartoonDargonVerySmall";

        protected MissionsEngine() : base("Missions") { }

        public override void Dispose()
        {
            base.Dispose();
            // A closed mission panel blocks context input until a game time that the engine reset
            // does not clear; the next test's clock starts again at zero.
            typeof(DradeRa.Missions.MissionTimelineController).GetField("contextInputBlockedUntil",
                BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0f);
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
