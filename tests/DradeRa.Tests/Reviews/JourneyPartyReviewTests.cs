using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DradeRa.Tests.Reviews
{
    /// <summary>
    /// The journey party review reads its flags from the command line, so each test starts the
    /// player in a process of its own with the flags, as a review run does.
    /// </summary>
    [Collection("Engine")]
    public class JourneyPartyReviewTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "dradera-reviews-" + Guid.NewGuid().ToString("N"));

        (int exitCode, string log) RunPlayer(params string[] arguments)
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

        public JourneyPartyReviewTests() => Directory.CreateDirectory(folder);

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void FlagStartsTheReviewFromThePlayerStartAndItWritesItsFailureReport()
        {
            string output = Path.Combine(folder, "report");
            var (exitCode, _) = RunPlayer("--frames", "1200", "-havenJourneyPartyReview", output);

            // The empty scene has no party owner: the review's first check fails, it writes
            // Failure.txt with that check and no Result.txt, and quits with 1.
            Assert.Equal(1, exitCode);
            Assert.False(File.Exists(Path.Combine(output, "Result.txt")));
            Assert.Contains("older completed save has a canonical leisure party owner",
                File.ReadAllText(Path.Combine(output, "Failure.txt")));
        }

        [Fact]
        public void FlagWithoutAnOutputFolderStartsNoReview()
        {
            var (exitCode, log) = RunPlayer("--frames", "60", "-havenJourneyPartyReview");

            Assert.Equal(0, exitCode);
            Assert.Contains("Journey party review output required.", log);
            Assert.Empty(Directory.GetFiles(folder, "*.txt", SearchOption.AllDirectories));
        }
    }
}
