namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview
    {
        /// <summary>The route progress that a route cancellation check watches.</summary>
        private struct WatchedRoute
        {
            public LagoonveilRouteProgress monitored;
        }
    }
}
