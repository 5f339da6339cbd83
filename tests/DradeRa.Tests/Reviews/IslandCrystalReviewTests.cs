using System.IO;
using Xunit;

namespace DradeRa.Tests.Reviews
{
    /// <summary>The island crystal travel review, started by its flag in a player process of its own.</summary>
    [Collection("Engine")]
    public class IslandCrystalReviewTests : PlayerProcess
    {
        [Fact]
        public void FlagStartsTheReviewFromThePlayerStartAndItReachesItsFirstCheck()
        {
            string output = Path.Combine(folder, "report");
            var (exitCode, _) = RunPlayer("--frames", "1200", "-islandCrystalReview", output);

            // The loaded scene has no dragon to carry the crystal service, so the first check fails
            // and the review quits with 1.
            Assert.Equal(1, exitCode);
            Assert.StartsWith("FAIL crystal service attached", File.ReadAllText(Path.Combine(output, "checks.txt")));
        }
    }
}
