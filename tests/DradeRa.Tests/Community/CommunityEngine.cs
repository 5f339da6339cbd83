using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DradeRa.Tests.Community
{
    /// <summary>
    /// Each test starts from a reset engine, a temp persistent-data folder and an isolated save
    /// scope, and collects the exceptions the player loop logs.
    /// </summary>
    public abstract class CommunityEngine : IDisposable
    {
        protected readonly List<string> Exceptions = new List<string>();

        protected CommunityEngine()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dradera-community-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            System.Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", folder);
            PlayerLoopRunner.Reset();
            DradeRaSave.BeginIsolatedContractTest("Community-" + Guid.NewGuid().ToString("N"));
            Application.logMessageReceived += Collect;
        }

        void Collect(string message, string stackTrace, LogType type)
        {
            if (type == LogType.Exception) Exceptions.Add(message);
        }

        /// <summary>Writes PlayerPrefs to disk and drops the engine, as a quit and a new start do.</summary>
        protected void Restart()
        {
            PlayerPrefs.Save();
            PlayerLoopRunner.Reset();
            Application.logMessageReceived += Collect;
        }

        public void Dispose()
        {
            Application.logMessageReceived -= Collect;
            PlayerLoopRunner.Reset();
            DradeRaSave.EndIsolatedContractTest();
        }
    }
}
