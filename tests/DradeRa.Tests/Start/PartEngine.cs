using System;
using System.IO;
using UnityEngine;

namespace DradeRa.Tests.Start
{
    /// <summary>
    /// Each test of a part starts from a reset engine and a save of its own: a temp persistent-data
    /// folder and an isolated save scope named after the part, so no other test's state leaks in.
    /// </summary>
    public abstract class PartEngine : IDisposable
    {
        protected PartEngine(string part)
        {
            string folder = Path.Combine(Path.GetTempPath(), "dradera-" + part.ToLowerInvariant() + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            System.Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", folder);
            PlayerLoopRunner.Reset();
            DradeRaSave.BeginIsolatedContractTest(part + "-" + Guid.NewGuid().ToString("N"));
        }

        public virtual void Dispose()
        {
            PlayerLoopRunner.Reset();
            DradeRaSave.EndIsolatedContractTest();
        }
    }
}
