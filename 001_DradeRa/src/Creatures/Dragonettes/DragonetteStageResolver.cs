/*
 * Decides which development stage a dragonette renders. A review override wins; otherwise the
 * recovery order from the sibling controller is passed to save data, with order 0 taking its
 * natural stage from progression flags and every other order defaulting to Newborn.
 */
using System;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    /// <summary>Resolves existing capsule, hatchling and ordered-DRBO age as one rendered stage.</summary>
    [DisallowMultipleComponent, RequireComponent(typeof(DragonetteRecoveryController))]
    public sealed class DragonetteStageResolver : MonoBehaviour
    {
        private DragonetteRecoveryController recovery;
        /// <summary>
        /// An override that is never saved; null means no override.
        /// </summary>
        private DragonetteDevelopmentStage? reviewStage;
        public DragonetteDevelopmentStage CurrentStage => reviewStage ?? ResolveStage(RecoveryOrder);

        /// <summary>Temporary art-review override; it does not alter save data.</summary>
        public void SetAdminReviewStage(DragonetteDevelopmentStage? stage)
        {
            // Rejects enum values cast from integers that are not defined; null clears the
            // override.
            if (stage.HasValue && !Enum.IsDefined(typeof(DragonetteDevelopmentStage), stage.Value))
            {
                throw new ArgumentOutOfRangeException(nameof(stage));
            }
            reviewStage = stage;
            // Visuals are refreshed at once when that component is present.
            GetComponent<DragonetteLifeStageVisuals>()?.ApplyCurrentStage();
        }
        /// <summary>
        /// Reads -1 when no recovery controller is found.
        /// </summary>
        public int RecoveryOrder => Recovery == null ? -1 : Recovery.RecoveryOrder;
        private DragonetteRecoveryController Recovery
        {
            get
            {
                if (recovery == null) recovery = GetComponent<DragonetteRecoveryController>();
                return recovery;
            }
        }
        public static DragonetteDevelopmentStage ResolveStage(int recoveryOrder)
        {
            DragonetteDevelopmentStage natural;
            if (recoveryOrder == 0)
            {
                // Flags are checked from the most advanced stage down, so the Juvenile flag wins
                // over Young.
                natural = DradeRaSave.IsGaleJuvenile ? DragonetteDevelopmentStage.Adolescent
                    : DradeRaSave.IsGaleYoung ? DragonetteDevelopmentStage.Young
                    : DradeRaSave.IsGaleHatchling ? DragonetteDevelopmentStage.Hatchling
                    : DragonetteDevelopmentStage.Newborn;
            }
            else
            {
                natural = DragonetteDevelopmentStage.Newborn;
            }
            // The natural stage is passed to the save lookup as its fallback.
            return DradeRaSave.GetDragonetteDevelopmentStage(recoveryOrder, natural);
        }
        /// <summary>
        /// Relies on the enum's numeric order of stages.
        /// </summary>
        public bool MeetsMinimumStage(DragonetteDevelopmentStage minimumStage) => CurrentStage >= minimumStage;
    }
}
