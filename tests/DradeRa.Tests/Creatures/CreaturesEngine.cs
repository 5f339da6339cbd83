using System;
using System.IO;
using UnityEngine;

namespace DradeRa.Tests.Creatures
{
    /// <summary>
    /// Each test starts from a reset engine and a save of its own (a temp persistent-data folder
    /// and an isolated save scope), and steps frames until what it waits for holds.
    /// </summary>
    public abstract class CreaturesEngine : IDisposable
    {
        protected CreaturesEngine()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dradera-creatures-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            System.Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", folder);
            PlayerLoopRunner.Reset();
            DradeRaSave.BeginIsolatedContractTest("Creatures-" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            PlayerLoopRunner.Reset();
            DradeRaSave.EndIsolatedContractTest();
        }

        /// <summary>Runs frames until the condition holds; false when the budget runs out first.</summary>
        protected static bool StepUntil(Func<bool> condition, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                if (condition()) return true;
                PlayerLoopRunner.Step(1);
            }
            return condition();
        }
    }
}
