using System;
using DradeRa.Tests.Start;
using UnityEngine;

namespace DradeRa.Tests.Creatures
{
    /// <summary>
    /// A reset engine and a save of its own for each Creatures test, which steps frames until what
    /// it waits for holds.
    /// </summary>
    public abstract class CreaturesEngine : PartEngine
    {
        protected CreaturesEngine() : base("Creatures") { }

        /// <summary>Runs frames until the condition holds; false when the budget runs out first.</summary>
        protected static bool StepUntil(Func<bool> condition, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                if (condition()) return true;
                PlayerLoopRunner.Step(1);
            }
            return condition();
        }
    }
}
