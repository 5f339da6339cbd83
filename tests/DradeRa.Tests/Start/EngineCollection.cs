using Xunit;

namespace DradeRa.Tests.Start
{
    // The engine stand-in keeps global state (objects, scenes, time, PlayerPrefs): tests in the "Engine"
    // collection run one at a time and never beside other tests.
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public class EngineCollection { }
}
