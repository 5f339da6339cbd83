// Stand-in for the Unity engine: start-up. Runs the game assembly's [RuntimeInitializeOnLoadMethod]
// static methods in Unity's order around loading the first scene: SubsystemRegistration,
// AfterAssembliesLoaded, BeforeSplashScreen, BeforeSceneLoad, the first scene (its content from
// PlayerLoopRunner.SceneContents, Awake/OnEnable, sceneLoaded), then AfterSceneLoad (the attribute with no
// argument). An exception from a bootstrap is logged and the next one runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineStartup
    {
        public const string FirstScene = "LoadingScreen";

        // The bootstraps run by the last Run, in the order they ran.
        public static readonly List<MethodInfo> Ran = new();

        public static void Run(Assembly game, string firstScene = FirstScene)
        {
            Ran.Clear();
            var byStage = PlayerLoopRunner.SafeTypes(game)
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.attribute != null && x.method.GetParameters().Length == 0 && !x.method.ContainsGenericParameters)
                .ToLookup(x => x.attribute.loadType, x => x.method);

            void RunStage(RuntimeInitializeLoadType stage)
            {
                foreach (MethodInfo m in byStage[stage])
                {
                    Ran.Add(m);
                    try { m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }

            RunStage(RuntimeInitializeLoadType.SubsystemRegistration);
            RunStage(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunStage(RuntimeInitializeLoadType.BeforeSplashScreen);
            SceneManager.BeginFirstScene(firstScene);
            RunStage(RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.FinishFirstScene();
            RunStage(RuntimeInitializeLoadType.AfterSceneLoad);
        }
    }
}
