using System;
using System.Collections.Generic;
using DradeRa.Tests.Start;
using UnityEngine;

namespace DradeRa.Tests.Community
{
    /// <summary>
    /// Each test starts from a reset engine, a temp persistent-data folder and an isolated save
    /// scope, and collects the exceptions the player loop logs.
    /// </summary>
    public abstract class CommunityEngine : PartEngine
    {
        protected readonly List<string> Exceptions = new List<string>();

        protected CommunityEngine() : base("Community")
        {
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

        public override void Dispose()
        {
            Application.logMessageReceived -= Collect;
            base.Dispose();
        }
    }
}
