using System;
using System.IO;
using Xunit;

namespace DradeRa.Tests.Reviews
{
    /// <summary>The occasions review, started by its flag in a player process of its own.</summary>
    [Collection("Engine")]
    public class OccasionsReviewTests : PlayerProcess
    {
        [Fact]
        public void FlagStartsTheReviewFromThePlayerStartAndItWritesItsFailureReport()
        {
            string output = Path.Combine(folder, "report");
            var (exitCode, log) = RunPlayer("--frames", "1200", "-havenOccasionsReview", output);

            // The loaded scene is empty, so no clock or occasion owner is found: the default run's
            // first check fails, Failure.txt holds it, no Result.txt is written, and it quits with 1.
            Assert.Equal(1, exitCode);
            Assert.False(File.Exists(Path.Combine(output, "Result.txt")));
            Assert.Contains("canonical saved clock owns the occasion record",
                File.ReadAllText(Path.Combine(output, "Failure.txt")));
            Assert.Contains("REVIEW_TIMING fixture=HavenOccasions passed=False checks=0", log);
        }

        // The last failing scope rule gives the message; a voyage flag alone meets the general
        // Bamboohush rule first.
        [Theory]
        [InlineData("-havenOccasionsReview", "Occasions review output required.")]
        [InlineData("-lagoonveilViewsOnly -havenOccasionsReview", "Lagoonveil review scopes require -lagoonveilOnly.")]
        [InlineData("-havenOccasionsReview report -bamboohushVoyageOnly", "Bamboohush review scopes require -bamboohushOnly; incomplete flags cannot select the general fixture.")]
        [InlineData("-havenOccasionsReview report -bamboohushOnly -bamboohushVoyageLandingOnly", "Bamboohush voyage scopes require -bamboohushVoyageOnly.")]
        [InlineData("-havenOccasionsReview report -cloudfernFoundationOnly -cloudfernRockContactOnly", "Rock contact review requires the collision scope.")]
        public void RejectedScopeQuitsWithTwoAndStartsNoReview(string flags, string message)
        {
            var arguments = ("--frames 60 " + flags).Split(' ');
            var (exitCode, log) = RunPlayer(arguments);

            Assert.Equal(2, exitCode);
            Assert.Contains("REVIEW_SCOPE_REJECTED isolated=True " + message, log);
            Assert.False(Directory.Exists(Path.Combine(folder, "report")));
        }
    }
}
