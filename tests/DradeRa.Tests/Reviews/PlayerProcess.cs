using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DradeRa.Tests.Reviews
{
    /// <summary>
    /// Reviews read their flags from the command line, so each test starts the player in a
    /// process of its own with the flags, as a review run does, in a folder of its own.
    /// </summary>
    public abstract class PlayerProcess : IDisposable
    {
        protected readonly string folder = Path.Combine(Path.GetTempPath(), "dradera-reviews-" + Guid.NewGuid().ToString("N"));

        protected PlayerProcess() => Directory.CreateDirectory(folder);

        public void Dispose() => Directory.Delete(folder, true);

        protected (int exitCode, string log) RunPlayer(params string[] arguments)
        {
            var start = new ProcessStartInfo(System.Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            start.Environment["UNITY_PERSISTENT_DATA_PATH"] = Path.Combine(folder, "data");
            using Process player = Process.Start(start);
            var error = player.StandardError.ReadToEndAsync();
            string log = player.StandardOutput.ReadToEnd();
            Assert.True(player.WaitForExit(120000), "the player ends by itself");
            return (player.ExitCode, log + error.Result);
        }
    }
}
