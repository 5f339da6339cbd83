namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview
    {
        /// <summary>
        /// The captured locals of the mountain marker steps. No step reads them, so it holds
        /// nothing.
        /// </summary>
        private sealed class MountainMarkerLocals
        {
        }
    }
}
