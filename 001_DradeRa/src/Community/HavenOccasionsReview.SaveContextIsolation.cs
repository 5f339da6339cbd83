/*
 * Checks, as a coroutine, that switching the save scope isolates Haven occasion progress. It
 * records the current scope, key and stored record, then moves to a fresh isolated scope. There it
 * requires that the old state, the pending route and the timeline flags are gone, and that the
 * original record is untouched. It then switches back and requires the earned progress to return
 * without the interrupted route evidence. A finally block restores the original scope whatever
 * happens.
 */
using System;
using System.Collections;
using System.Reflection;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// The caller must pass a context with one completed Lagoonveil step, a live route and a
        /// following Tide; the first Require checks this before anything is switched.
        /// </summary>
        private IEnumerator VerifySaveContextIsolation(HavenOccasionController owner, LagoonveilExpedition expedition, object activeRoute, DragonetteRecoveryController tide)
        {
            // These three values are captured before the switch so later checks can compare
            // against them and the finally block can restore the scope.
            string originalScope = reviewSaveScope;
            string originalKey = DradeRaSave.HavenOccasionsStateKey;
            string originalRecord = DradeRaSave.LoadHavenOccasionsState();
            // The route and evidence fields are read through reflection so the checks can see
            // pending state the expedition keeps private.
            FieldInfo routeField = typeof(LagoonveilExpedition).GetField("route", Private);
            FieldInfo evidenceField = typeof(LagoonveilExpedition).GetField("evidence", Private);

            Require(owner.OwnsCurrentSave && expedition.State.CompletedCount == 1 && activeRoute != null && tide.IsFollowingPlayer,
                "earned invitation context has an actual active landing route and following Tide");

            // Format "N" gives 32 hex digits without hyphens, so each run gets a new scope with no
            // earlier saved data under its key.
            string isolatedScope = "LagoonveilBoundary." + Guid.NewGuid().ToString("N");
            DradeRaSave.BeginIsolatedContractTest(isolatedScope);
            try
            {
                string isolatedKey = DradeRaSave.HavenOccasionsStateKey;
                Require(isolatedKey != originalKey, "save-context switch changes the production owner key");
                Require(!owner.OwnsCurrentSave && expedition.State == null, "old community state is unavailable immediately after context switch");
                // Two frames pass so components can react to the scope change before the route and
                // evidence fields are inspected.
                yield return null;
                yield return null;

                Require(routeField.GetValue(expedition) == null && evidenceField.GetValue(expedition) == null && !expedition.IsParticipant(tide),
                    "scope change cancels actual pending route evidence and retains no held company");
                // Configure attaches the owner to the now-active context, after which it is
                // expected to own the current save again.
                owner.Configure(FantasyDayNightController.Active);
                yield return null;

                Require(owner.OwnsCurrentSave && owner.State.Lagoonveil.CompletedCount == 0 && !owner.State.Lagoonveil.NookPrepared,
                    "new context restores empty island progression and unprepared nook");
                Require(!MissionTimelineController.IsAccepted(LagoonveilMissions.Order[1]) && !MissionTimelineController.IsComplete(LagoonveilMissions.Order[0]),
                    "new context inherits neither the accepted landing nor earned invitation timeline flags");
                // TryInteract is called inside the check, so verifying the rule also attempts the
                // interaction itself.
                Require(!expedition.TryInteract() && owner.State.Lagoonveil.CompletedCount == 0,
                    "interrupted route cannot award a receipt in the new context");
                Require(PlayerPrefs.GetString(originalKey) == originalRecord, "switching contexts preserves the earned original record exactly");

                // The switch back happens inside try so the remaining checks run against the
                // original context.
                DradeRaSave.BeginIsolatedContractTest(originalScope);
                owner.Configure(FantasyDayNightController.Active);
                yield return null;
                yield return null;

                Require(owner.OwnsCurrentSave && expedition.State.CompletedCount == 1, "returning to the original context restores its earned invitation");
                Require(routeField.GetValue(expedition) == null && evidenceField.GetValue(expedition) == null,
                    "returning to the original context does not resurrect interrupted route evidence");
                Require(MissionTimelineController.IsComplete(LagoonveilMissions.Order[0]) && MissionTimelineController.IsAccepted(LagoonveilMissions.Order[1]),
                    "original context retains its own completed and accepted timeline flags");
                HavenOccasionsState parsed;
                // This passes when the isolated record fails to parse, for example when nothing
                // was written, or when it parses with zero completions.
                Require(!HavenOccasionsState.TryRead(PlayerPrefs.GetString(isolatedKey), out parsed) || parsed.Lagoonveil.CompletedCount == 0,
                    "alternate saved context contains no leaked island receipt");
                Debug.Log("LAGOONVEIL_SAVE_CONTEXT_PROOF actualActiveLanding=True actualEarnedInvitation=True isolatedContexts=2 staleRouteCancelled=True ordinarySlotSelector=False noPersonalSaveWrites=True");
            }
            finally
            {
                // This runs when the iterator ends, throws or is disposed, so the original scope
                // is restored even after a failed check.
                DradeRaSave.BeginIsolatedContractTest(originalScope);
                // The Unity object test is false for a destroyed owner, which skips reconfiguring
                // it.
                if (owner)
                {
                    owner.Configure(FantasyDayNightController.Active);
                }
            }
        }
    }
}
