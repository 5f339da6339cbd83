using System;
using System.Linq;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Persistence;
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

        /// <summary>Saved residents come back resting in their niches (2 m apart) of one home, the player far off.</summary>
        protected static DragonetteRecoveryController[] MakeResidents(params string[] names)
        {
            new GameObject("Player") { tag = "Player" }.transform.position = new Vector3(60f, 0f, 60f);
            var home = new GameObject("Domicile").AddComponent<DragonetteDomicile>();
            var niches = names.Select((_, i) => new GameObject("Niche " + i).transform).ToArray();
            for (int i = 0; i < niches.Length; i++) { niches[i].SetParent(home.transform, false); niches[i].position = new Vector3(2f * i, 0f, 0f); }
            home.Configure(niches[0], niches);
            var residents = names.Select((name, i) =>
            {
                var recovery = new GameObject(name).AddComponent<DragonetteRecoveryController>();
                recovery.GetComponent<DragonetteHomeAssignment>().Assign(home, i);
                recovery.gameObject.AddComponent<DragonetteStageResolver>();
                SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix + i, 1);
                return recovery;
            }).ToArray();
            PlayerLoopRunner.Step(1);
            return residents;
        }
    }
}
