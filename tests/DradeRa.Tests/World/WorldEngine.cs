using System;
using System.IO;
using UnityEngine;

namespace DradeRa.Tests.World
{
    /// <summary>
    /// Each test starts from a reset engine and a save of its own: a temp persistent-data folder
    /// and an isolated save scope, so no other test's clock, weather or settings leak in.
    /// </summary>
    public abstract class WorldEngine : IDisposable
    {
        protected WorldEngine()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dradera-world-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            System.Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", folder);
            PlayerLoopRunner.Reset();
            DradeRaSave.BeginIsolatedContractTest("World-" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            PlayerLoopRunner.Reset();
            DradeRaSave.EndIsolatedContractTest();
        }
    }
}
