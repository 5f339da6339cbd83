using DradeRa.Tests.Start;

namespace DradeRa.Tests.World
{
    /// <summary>A reset engine and a save of its own for each World test.</summary>
    public abstract class WorldEngine : PartEngine
    {
        protected WorldEngine() : base("World") { }
    }
}
