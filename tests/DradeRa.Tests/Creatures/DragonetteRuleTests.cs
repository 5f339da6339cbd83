/*
 * Checks dragonette rules that need no long play: how a development stage is resolved from save
 * flags, the admin review override, which stages fly into trees, and the token, priority and
 * outcome rules of temporary assignments. Each test starts from the reset engine and own save that
 * CreaturesEngine gives it. The assignment tests share MakeResident, so every assignment begins on
 * a saved resident already resting in its niche.
 */
using System;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Persistence;
using UnityEngine;
using Xunit;

namespace DradeRa.Tests.Creatures
{
    /// <summary>
    /// Tests in the Engine collection run one after another, never in parallel, since they all step
    /// the static PlayerLoopRunner and write the static save.
    /// </summary>
    [Collection("Engine")]
    public sealed class DragonetteRuleTests : CreaturesEngine
    {
        /// <summary>
        /// The save string is a set of tokens read with Contains, and empty means a fresh save. For
        /// example, order 0 with "gale-juvenile saved-young" expects Adolescent, because Gale's
        /// juvenile flag outranks the saved Young. Order 3 with "gale-juvenile" stays Newborn,
        /// because Gale's flags only move order 0.
        /// </summary>
        [Theory]
        [InlineData(0, "", DragonetteDevelopmentStage.Newborn)]
        [InlineData(0, "gale-fed-five", DragonetteDevelopmentStage.Hatchling)]
        [InlineData(0, "gale-juvenile", DragonetteDevelopmentStage.Adolescent)]
        [InlineData(0, "gale-juvenile saved-young", DragonetteDevelopmentStage.Adolescent)]
        [InlineData(0, "saved-adult", DragonetteDevelopmentStage.Adult)]
        [InlineData(3, "gale-juvenile", DragonetteDevelopmentStage.Newborn)]
        [InlineData(3, "saved-young", DragonetteDevelopmentStage.Young)]
        public void StageIsTheLaterOfGalesSaveFlagsAndTheSavedStage(int order, string save, DragonetteDevelopmentStage expected)
        {
            if (save.Contains("gale-fed-five"))
            {
                // Five fish are cooked first so that each of the five feeds below has food to
                // take; five feeds is the hatchling case.
                for (int fish = 0; fish < 5; fish++) DradeRaSave.CompleteCookingFishSpecies(FantasyFishSpecies.Guppy);
                for (int feed = 0; feed < 5; feed++) Assert.True(DradeRaSave.TryFeedGale());
            }
            if (save.Contains("gale-juvenile")) DradeRaSave.MarkGaleJuvenile();
            // The saved stage is keyed by recovery order. That is why order 3 picks up
            // "saved-young" while the Gale flags above leave it alone.
            if (save.Contains("saved-young")) DradeRaSave.TryAdvanceDragonetteDevelopmentStage(order, DragonetteDevelopmentStage.Young);
            if (save.Contains("saved-adult")) DradeRaSave.TryAdvanceDragonetteDevelopmentStage(order, DragonetteDevelopmentStage.Adult);

            // ResolveStage is static and reads only the save, so no creature needs to exist for
            // this case.
            Assert.Equal(expected, DragonetteStageResolver.ResolveStage(order));
        }

        [Fact]
        public void ReviewStageOverridesWithoutSavingAndRejectsUndefinedStages()
        {
            var resident = MakeResident(out _);
            var stage = resident.GetComponent<DragonetteStageResolver>();
            // The override is Young, so checks pass for Hatchling and below and fail for
            // Adolescent and above.
            stage.SetAdminReviewStage(DragonetteDevelopmentStage.Young);
            Assert.True(stage.MeetsMinimumStage(DragonetteDevelopmentStage.Hatchling));
            Assert.False(stage.MeetsMinimumStage(DragonetteDevelopmentStage.Adolescent));
            // The static resolver still reads Newborn from the save, which shows the override was
            // never written.
            Assert.Equal(DragonetteDevelopmentStage.Newborn, DragonetteStageResolver.ResolveStage(resident.RecoveryOrder));
            // A cast integer that names no stage is rejected with an exception rather than stored.
            Assert.Throws<ArgumentOutOfRangeException>(() => stage.SetAdminReviewStage((DragonetteDevelopmentStage)5));
            // Clearing the override with null returns CurrentStage to the saved stage.
            stage.SetAdminReviewStage(null);
            Assert.Equal(DragonetteDevelopmentStage.Newborn, stage.CurrentStage);
        }

        [Theory]
        [InlineData(DragonetteDevelopmentStage.Newborn, false)]
        [InlineData(DragonetteDevelopmentStage.Hatchling, true)]
        [InlineData(DragonetteDevelopmentStage.Adult, true)]
        public void HatchlingsAndOlderFlyIntoTreesWhileNewbornsClimb(DragonetteDevelopmentStage stage, bool flies)
        {
            // A static rule on the stage alone: only Newborn climbs, and every listed later stage
            // flies.
            Assert.Equal(flies, DragonetteRecoveryController.UsesFlightForTreeTraversal(stage));
        }

        /// <summary>A saved resident comes back in its niche, resting.</summary>
        private static DragonetteRecoveryController MakeResident(out Transform niche)
        {
            // Reuses the shared builder with one name, so the player stands far off at (60, 0, 60)
            // and nothing befriends or disturbs the resident.
            var recovery = MakeResidents("Rosie")[0];
            niche = recovery.Assignment.Niche;
            // Asserting the resting state here means each assignment test starts from a known
            // state.
            Assert.Equal(DragonetteRecoveryState.ResidentResting, recovery.State);
            return recovery;
        }

        [Theory]
        [InlineData(DragonetteAssignmentCancelReason.Requested, DragonetteAssignmentResult.Cancelled)]
        [InlineData(DragonetteAssignmentCancelReason.Disabled, DragonetteAssignmentResult.Cancelled)]
        [InlineData(DragonetteAssignmentCancelReason.Superseded, DragonetteAssignmentResult.Superseded)]
        public void CancellingReportsItsResultOnceAndOnlyWithTheCurrentToken(
            DragonetteAssignmentCancelReason reason, DragonetteAssignmentResult expected)
        {
            var resident = MakeResident(out _);
            var owner = new GameObject("Service");
            var reported = 0;
            DragonetteAssignmentResult? result = null;
            // The callback both records the result and counts calls, so a second report would show
            // up as reported = 2.
            Assert.True(resident.TryBeginTemporaryAssignment(
                new DragonetteActivityAssignment(owner, owner.transform, r => { result = r; reported++; }), out int token));

            // A token that is not the current one is refused and fires no callback.
            Assert.False(resident.CancelTemporaryAssignment(token + 1, reason));
            Assert.True(resident.CancelTemporaryAssignment(token, reason));
            // A second cancel with the same token is refused, so the result is reported only once.
            Assert.False(resident.CancelTemporaryAssignment(token, reason));
            // Requested and Disabled both report Cancelled, and Superseded reports Superseded.
            Assert.Equal(expected, result);
            Assert.Equal(1, reported);
            Assert.Equal(expected, resident.LastAssignmentResult);
            Assert.Equal(DragonetteRecoveryState.ResidentResting, resident.State);
        }

        [Fact]
        public void OnlyAStrictlyHigherPrioritySupersedesTheCurrentAssignment()
        {
            var resident = MakeResident(out _);
            var first = new GameObject("First");
            DragonetteAssignmentResult? firstResult = null;
            Assert.True(resident.TryBeginTemporaryAssignment(
                new DragonetteActivityAssignment(first, first.transform, r => firstResult = r, priority: 50), out _));
            // Equal priority (50 against 50) is refused, and the running assignment is not told
            // anything.
            Assert.False(resident.TryBeginTemporaryAssignment(
                new DragonetteActivityAssignment(first, first.transform, priority: 50), out _));
            Assert.Null(firstResult);
            // Priority 51 beats 50, so the first assignment's callback gets Superseded before the
            // new token comes back.
            Assert.True(resident.TryBeginTemporaryAssignment(
                new DragonetteActivityAssignment(first, first.transform, priority: 51), out int token));
            Assert.Equal(DragonetteAssignmentResult.Superseded, firstResult);
            Assert.True(token > 0);
        }

        [Theory]
        [InlineData("target-at-niche", DragonetteAssignmentResult.Arrived)]
        [InlineData("target-destroyed", DragonetteAssignmentResult.TargetLost)]
        [InlineData("owner-destroyed", DragonetteAssignmentResult.OwnerLost)]
        [InlineData("short-timeout", DragonetteAssignmentResult.TimedOut)]
        [InlineData("unreachable", DragonetteAssignmentResult.Stuck)]
        public void AnAssignmentEndsWithTheFirstOutcomeItsFramesReach(string setup, DragonetteAssignmentResult expected)
        {
            var resident = MakeResident(out Transform niche);
            var owner = new GameObject("Service");
            var target = new GameObject("Target").transform;
            // Every case except "target-at-niche" puts the target 12 m along x from the niche.
            target.position = setup == "target-at-niche" ? niche.position : niche.position + new Vector3(12f, 0f, 0f);
            DragonetteAssignmentResult? result = null;
            Assert.True(resident.TryBeginTemporaryAssignment(new DragonetteActivityAssignment(
                owner, target, r => result = r, timeoutSeconds: setup == "short-timeout" ? 1f : 30f), out _));
            // Destroy is deferred to the end of the frame, so the loss is seen on a later step.
            if (setup == "target-destroyed") UnityEngine.Object.Destroy(target.gameObject);
            if (setup == "owner-destroyed") UnityEngine.Object.Destroy(owner);

            // The unreachable case keeps the 12 m target and the 30 s timeout. Stuck must
            // therefore be reported before either arrival or timeout, within 480 frames.
            Assert.True(StepUntil(() => result.HasValue, 60 * 8));
            Assert.Equal(expected, result);
            // Whatever the outcome, the resident holds no assignment afterwards.
            Assert.False(resident.HasActiveAssignment);
        }
    }
}
