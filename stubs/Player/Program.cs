// The start: a short program that does Unity's part of starting the game (stand-in for the engine's
// player). It loads the game assembly, runs its bootstraps in Unity's order around the first scene
// LoadingScreen (which holds a GameObject with BrandedLoadingScreen), then steps frames until
// Application.Quit or the frame budget `--frames N` (default 600). Every argument reaches the game
// unchanged through Environment.GetCommandLineArgs(); the game's flags are matched by name, so
// `--frames N` does not disturb them. The exit code is the one given to Application.Quit.
using System;
using System.Reflection;
using UnityEngine;

namespace Player
{
    public static class Program
    {
        public const int DefaultFrames = 600;

        public static Assembly Game => Assembly.Load("DradeRa");

        // Bootstraps and the first scene; frames are then run with PlayerLoopRunner.Step.
        public static void Boot()
        {
            Assembly game = Game;
            PlayerLoopRunner.SceneContents[EngineStartup.FirstScene] = scene =>
            {
                // Added by name, as the scene file names its script.
                Type menu = game.GetType("BrandedLoadingScreen");
                var root = new GameObject("LoadingScreen");
                if (menu != null) root.AddComponent(menu);
                else Debug.LogError("The referenced script on this Behaviour (Game Object 'LoadingScreen') is missing!");
            };
            EngineStartup.Run(game);
        }

        public static int Main(string[] args)
        {
            int frames = DefaultFrames;
            int at = Array.IndexOf(args, "--frames");
            if (at >= 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out int n)) frames = n;
            Boot();
            PlayerLoopRunner.Step(frames);
            PlayerLoopRunner.Shutdown();
            return PlayerLoopRunner.ExitCode;
        }
    }
}
