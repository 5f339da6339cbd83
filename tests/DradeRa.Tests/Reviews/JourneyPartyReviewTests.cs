using System;
using System.IO;
using Xunit;

namespace DradeRa.Tests.Reviews
{
    /// <summary>The journey party review, started by its flag in a player process of its own.</summary>
    [Collection("Engine")]
    public class JourneyPartyReviewTests : PlayerProcess
    {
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
