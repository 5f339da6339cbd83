/*
 * Drives automated review passes through the Lagoonveil experiences as hand-written enumerators
 * that a coroutine runner advances one yielded value at a time. Each MoveNext reads state, marks
 * it -1 while a step runs, checks milestones through review.Require, then stores the next yielded
 * value in current and the state to resume at. The travellers sequence takes the Lagoonveil
 * expedition from six to eight completed experiences with two friends already in
 * review.voyageFriends, and the full nook sequence demands exactly eight, so the travellers pass
 * has to come first. Both sequences read and reset the review's shared voyage fields (player,
 * friends, followers, previous positions, step count).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        private sealed partial class LagoonveilNookSteps : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Resumable step sequence: state is the next step and current the value handed to the
            /// running coroutine between steps. The shore-only run stops after the regroup check in
            /// step 7; the full run goes on until the ninth receipt is saved.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                // Any state without a case, including -1, falls to default and ends the sequence.
                switch (state)
                {
                    default:
                        return false;
                    case 0:
                        // Setting state to -1 before doing the step's work means that if the step
                        // throws, any later MoveNext lands in default and ends instead of
                        // repeating the step.
                        state = -1;
                        journal = new HavenOccasionsReview.CommunityFriendJournal();
                        // Only the full run checks the eight-receipt precondition and dismisses
                        // the current voyage friends; the shore-only run starts from an unseeded
                        // expedition.
                        if (!shoreOnly)
                        {
                            review.Require(LagoonveilExpedition.Active.State.CompletedCount == 8,
                                "nook begins after eight genuinely earned experiences");
                            foreach (DragonetteRecoveryController friend in review.voyageFriends)
                                review.Require(friend.TrySelectFromHud(),
                                    "ordinary HUD dismisses island company before Violet's lesson");
                        }
                        // The last argument is 0 in the shore-only run and 8 in the full run, the
                        // same completed counts the next step checks.
                        current = review.RunBamboohushVoyage(HavenFriend.Violet, true, shoreOnly ? 0 : 8);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        // Shore-only must still show zero completions; the full run must keep all
                        // eight and the swimming skill checked through
                        // HasLearnedCommunitySwimming(3).
                        review.Require(shoreOnly
                            ? LagoonveilExpedition.Active.State.CompletedCount == 0
                            : LagoonveilExpedition.Active.State.CompletedCount == 8
                              && DradeRaSave.HasLearnedCommunitySwimming(3),
                            shoreOnly
                                ? "scoped Violet lesson leaves island receipts unseeded"
                                : "Violet's actual lesson preserves Glimmer's skill and all eight island receipts");
                        foreach (DragonetteRecoveryController friend in review.voyageFriends)
                            review.Require(friend.TrySelectFromHud(),
                                "ordinary HUD dismisses lesson company before the separate dry nook setup");
                        journal.owner = HavenOccasionController.Active;
                        journal.expedition = LagoonveilExpedition.Active;
                        sites = Resources.Load<LagoonveilSites>("LagoonveilSites");
                        journal.timeline = UnityEngine.Object.FindFirstObjectByType<MissionTimelineController>();
                        // Hide is private, so it is found by name and invoked with no arguments;
                        // timeScale is then forced to 1 so the following physics frames run at
                        // normal speed.
                        typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(journal.timeline, null);
                        Time.timeScale = 1f;
                        start = sites.Point(8);
                        Move(review.voyagePlayer, start);
                        // Horizontal unit direction from the start point toward the first shore
                        // turn; for example start (0,2,0) and turn (3,5,4) project to (3,0,4),
                        // which normalizes to (0.6,0,0.8).
                        shoreFacing = Vector3.ProjectOnPlane(
                            sites.For(LagoonveilExperience.PracticeNook).shoreApproach[0] - start, Vector3.up).normalized;
                        review.voyagePlayer.rotation = Quaternion.LookRotation(shoreFacing);
                        // The rigidbody rotation is set as well, so the next physics step does not
                        // put back the old facing.
                        review.voyagePlayer.GetComponent<Rigidbody>().rotation = review.voyagePlayer.rotation;
                        // Cross(up, facing) is the horizontal perpendicular to the player's right
                        // in Unity's axes; facing (0,0,1) gives (1,0,0).
                        Vector3 side = Vector3.Cross(Vector3.up, shoreFacing);
                        // From here on the voyage party is Tide then Violet, in that order; the
                        // index below relies on it.
                        review.voyageFriends = new[] { HavenFriend.Tide, HavenFriend.Violet }
                            .Select(journal.RecoveryOf).ToArray();
                        for (int index = 0; index < review.voyageFriends.Length; index++)
                        {
                            DragonetteRecoveryController companion = review.voyageFriends[index];
                            // Tide (index 0) stands 1.6 behind and 0.6 to the left, Violet (index
                            // 1) 2.2 behind and 0.6 to the right, so the two never share a spot.
                            Vector3 standPoint = start - shoreFacing * (1.6f + index * 0.6f)
                                        + side * (index == 0 ? -0.6f : 0.6f);
                            // Ground is searched from 3 units above the planned spot, and the
                            // friend is placed 0.02 above the hit so it does not start inside the
                            // surface.
                            review.Require(companion.TryGetActivityGround(standPoint + Vector3.up * 3f, out Vector3 ground),
                                "controlled nook companion setup has actual supported ground");
                            standPoint = ground + Vector3.up * 0.02f;
                            PrepareConversationFriend(journal.owner, index == 0
                                ? HavenFriend.Tide : HavenFriend.Violet, review.voyagePlayer, standPoint);
                            review.Require(companion.TrySelectFromHud(),
                                "normal nook invitation selects " + companion.Identity.DisplayName);
                            // The private relocation hook is called after placement so the
                            // controller treats the new position as accepted, and only then is the
                            // controller enabled.
                            typeof(DragonetteRecoveryController).GetMethod(
                                "AcceptCurrentPositionAsAuthorizedRelocation", Private)
                                .Invoke(companion, null);
                            companion.enabled = true;
                        }
                        // The player is put back on the start point after the companions are set
                        // up, so the sampling baseline below starts from there.
                        Move(review.voyagePlayer, start);
                        review.voyageFollowers = review.voyageFriends
                            .Select(f => f.GetComponent<FollowMyLeader>()).ToArray();
                        review.voyageRecoveryRevisions = review.voyageFollowers
                            .Select(f => f.TeleportRecoveryRevision).ToArray();
                        // Index 0 is the player and indices 1 and 2 are Tide and Violet, matching
                        // the three swimming flags allocated next.
                        review.voyagePrevious = review.voyageFriends
                            .Select(f => f.transform.position).Prepend(review.voyagePlayer.position).ToArray();
                        review.voyagePreviousPhysicsTime = Time.fixedTime;
                        review.voyageSawSwimming = new bool[3];
                        review.voyageSteps = 0;
                        // The shore-only run skips the mission offer and nook preparation and goes
                        // straight to the route, which resumes at case 5.
                        if (shoreOnly) return BeginShoreRoute();
                        // Order is zero-based, so index 8 is the ninth mission; it is offered,
                        // accepted through the private PrimaryAction, and the timeline hidden
                        // again.
                        review.Require(journal.timeline.OfferMission(LagoonveilMissions.Order[8]),
                            "journal offers actual Haven practice nook");
                        typeof(MissionTimelineController).GetMethod("PrimaryAction", Private)
                            .Invoke(journal.timeline, null);
                        typeof(MissionTimelineController).GetMethod("Hide", Private)
                            .Invoke(journal.timeline, null);
                        Time.timeScale = 1f;
                        // Preparation gets up to five seconds of real time, measured independently
                        // of timeScale.
                        deadline = Time.realtimeSinceStartup + 5f;
                        return WaitForNookPreparation();
                    case 2:
                        state = -1;
                        return WaitForNookPreparation();
                    case 3:
                        state = -1;
                        // The nook object lives in a private field; Unity's bool conversion below
                        // is false for both null and destroyed objects.
                        GameObject nook = (GameObject)typeof(LagoonveilExpedition)
                            .GetField("practiceNook", Private).GetValue(journal.expedition);
                        review.Require(nook && nook.activeInHierarchy,
                            "earned nook preparation makes Violet's shore seats visible");
                        review.Require(journal.expedition.TryInteract(),
                            "actual dry company starts the prepared nook water route");
                        // The counter starts at zero so that exactly three ticked frames pass
                        // before the compass is checked.
                        compassFrames = 0;
                        return AdvanceCompassFrames();
                    case 4:
                        state = -1;
                        compassFrames++;
                        return AdvanceCompassFrames();
                    case 5:
                        state = -1;
                        // Steps 2.5 units back from the start point, opposite the shore facing,
                        // before the party regroups.
                        current = review.TravelBamboohushLeg(new[] { start - shoreFacing * 2.5f },
                            "nook landward standing clearance", .25f, journal.HideJournalAfterNinthMission);
                        state = 6;
                        return true;
                    case 6:
                        state = -1;
                        current = review.RegroupBamboohushVoyage(journal.HideJournalAfterNinthMission);
                        state = 7;
                        return true;
                    case 7:
                        state = -1;
                        // The shore-only run ends here after proving completion of the contact
                        // probe; it must leave no receipt and no preparation behind.
                        if (shoreOnly)
                        {
                            // On failure the message reads the probe's private waypoint, distance
                            // and swimming fields so the stalled actor can be seen.
                            review.Require(review.nookContactProbe.Complete,
                                "production contact completion next=" + review.nookContactProbe.NextWaypoint +
                                " actorWaypoints=" + string.Join(",",
                                    (int[])typeof(LagoonveilRouteProgress).GetField("actorWaypoints", Private).GetValue(review.nookContactProbe)) +
                                " distances=" + string.Join(",",
                                    (float[])typeof(LagoonveilRouteProgress).GetField("distances", Private).GetValue(review.nookContactProbe)) +
                                " swimming=" + typeof(LagoonveilRouteProgress).GetField("swimming", Private).GetValue(review.nookContactProbe));
                            review.nookContactProbe = null;
                            // All three swimming flags must be set, so the player and both friends
                            // each have to have been seen swimming at least once.
                            review.Require(journal.expedition.State.CompletedCount == 0
                                        && !journal.expedition.State.NookPrepared
                                        && review.voyageSawSwimming.All(v => v),
                                "scoped Tide/Violet shore loop proves physical traversal and dry regroup without island receipt or preparation seeds");
                            Debug.Log("LAGOONVEIL_NOOK_SHORE_PROBE physicsSamples=" + review.voyageSteps);
                            return false;
                        }
                        // The ninth receipt gets up to fifteen seconds of real time.
                        deadline = Time.realtimeSinceStartup + 15f;
                        return WaitForNinthReceipt();
                    case 8:
                        state = -1;
                        return WaitForNinthReceipt();
                }
            }

            /// <summary>
            /// Polls once per physics frame while the timeline still blocks context input and the
            /// deadline has not passed, resuming at case 2; a timeout goes straight on to the
            /// checks.
            /// </summary>
            private bool WaitForNookPreparation()
            {
                if (MissionTimelineController.BlocksContextInput
                    && Time.realtimeSinceStartup < deadline)
                {
                    // Ticks the voyage with zero inputs at the player's current position so
                    // sampling continues while nobody moves.
                    review.TickBamboohushVoyage(review.voyagePlayer.position, 0f, 0f);
                    current = review.MountainPhysicsFrame();
                    state = 2;
                    return true;
                }
                // The interaction has to prepare the nook without completing it, so the count must
                // still be eight afterwards.
                review.Require(journal.expedition.TryInteract()
                            && journal.expedition.State.NookPrepared
                            && journal.expedition.State.CompletedCount == 8,
                    "Tide and Violet prepare the visible nook without awarding its swim receipt");
                current = review.MountainPhysicsFrame();
                state = 3;
                return true;
            }

            /// <summary>
            /// Runs for compassFrames 0, 1 and 2, resuming at case 4 each time, then checks the
            /// compass on the fourth call.
            /// </summary>
            private bool AdvanceCompassFrames()
            {
                if (compassFrames < 3)
                {
                    review.TickBamboohushVoyage(review.voyagePlayer.position, 0f, 0f);
                    current = review.MountainPhysicsFrame();
                    state = 4;
                    return true;
                }
                // The compass target must lie within 0.01 units on the horizontal plane of the
                // first shore turn.
                review.Require(journal.expedition.TryGetCompassTarget(
                                LagoonveilMissions.Order[8], out Transform target, out string _)
                            && PlanarDistance(target.position,
                                sites.For(LagoonveilExperience.PracticeNook)
                                    .shoreApproach[0]) < .01f,
                    "live mission compass points to the supported northern shore turn");
                return BeginShoreRoute();
            }

            /// <summary>
            /// Builds the whole shore path and yields its travel; when that travel finishes, the
            /// sequence resumes at case 5.
            /// </summary>
            private bool BeginShoreRoute()
            {
                LagoonveilSites.Route route = sites.For(LagoonveilExperience.PracticeNook);
                if (shoreOnly)
                {
                    // In the shore-only run a contact probe is built from the save scope key and
                    // the current calendar day, so route contacts can be observed without the
                    // expedition awarding anything.
                    review.nookContactScope = DradeRaSave.HavenOccasionsStateKey;
                    review.nookContactDay = FantasyDayNightController.Active
                        .CalendarDate.TotalDays;
                    review.nookContactProbe = new LagoonveilRouteProgress(
                        LagoonveilExperience.PracticeNook, review.nookContactScope,
                        review.nookContactDay, 49, route.points, route.contacts, 3f);
                }
                review.Require(route.shoreApproach.Length == 7,
                    "nook guidance separates surveyed shore turns from physical receipt checkpoints");
                // Path is the seven shore turns, the route's inner points without its first and
                // last, the shore turns back in reverse, then the final route point; five route
                // points give 7 + 3 + 7 + 1 = 18 waypoints.
                Vector3[] shorePath = route.shoreApproach
                    .Concat(route.points.Skip(1).Take(route.points.Length - 2))
                    .Concat(route.shoreApproach.Reverse()).ToArray();
                shorePath = shorePath.Append(route.points[^1]).ToArray();
                current = review.TravelBamboohushLeg(shorePath, "nook authored supported guidance",
                    .3f, journal.HideJournalAfterNinthMission);
                state = 5;
                return true;
            }

            /// <summary>
            /// Polls each physics frame until the count reaches nine or fifteen seconds pass,
            /// hiding the journal each time and resuming at case 8.
            /// </summary>
            private bool WaitForNinthReceipt()
            {
                if (journal.expedition.State.CompletedCount < 9
                    && Time.realtimeSinceStartup < deadline)
                {
                    journal.HideJournalAfterNinthMission();
                    review.TickBamboohushVoyage(review.voyagePlayer.position, 0f, 0f);
                    current = review.MountainPhysicsFrame();
                    state = 8;
                    return true;
                }
                review.Require(journal.expedition.State.CompletedCount == 9
                            && MissionTimelineController.IsComplete(LagoonveilMissions.Order[8]),
                    "actual preparation, shared swimming and supported dry return earn the ninth receipt");
                // The saved record is read back separately, so the receipts and nook preparation
                // have to be in persisted state, not only in memory.
                review.Require(HavenOccasionsState.TryRead(
                                DradeRaSave.LoadHavenOccasionsState(), out HavenOccasionsState saved)
                            && saved.Lagoonveil.CompletedCount == 9 && saved.Lagoonveil.NookPrepared,
                    "nine receipts and the visible nook survive saved-record readback");
                Debug.Log("LAGOONVEIL_NINTH_PROOF actualVioletLesson=True actualPreparedNook=True receiptSeeds=False physicsSamples="
                          + review.voyageSteps);
                return false;
            }

            object IEnumerator<object>.Current { get { return current; } }
            /// <summary>
            /// Reset is unsupported, so a pass cannot be rewound; running it again needs a new
            /// instance.
            /// </summary>
            void IEnumerator.Reset() { throw new NotSupportedException(); }
            object IEnumerator.Current { get { return current; } }
        }
        /// <summary>
        /// Runs the seventh and eighth Lagoonveil experiences with the two friends left in the
        /// review's voyage fields, then checks the saved count of eight.
        /// </summary>
        private sealed class LagoonveilTravellersSteps : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// state selects the step to resume; -1 or any value without a case ends the sequence
            /// on the next MoveNext.
            /// </summary>
            private int state;
            private object current;
            public HavenOccasionsReview review;
            /// <summary>
            /// Holds the expedition, the timeline and the review for every later step, so it must
            /// be built in case 0 before anything else.
            /// </summary>
            private HavenOccasionsReview.LiveMissionFlow scope;
            private LagoonveilSites sites;
            private float deadline;
            private LagoonveilSites.Route route;
            /// <summary>
            /// The initial state picks the first case to run; 0 starts from the beginning.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            public LagoonveilTravellersSteps(int initialState) { state = initialState; }
            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose() { }
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    default:
                        return false;
                    case 0:
                        state = -1;
                        scope = new HavenOccasionsReview.LiveMissionFlow();
                        scope.review = review;
                        scope.owner = LagoonveilExpedition.Active;
                        scope.timeline = UnityEngine.Object.FindFirstObjectByType<MissionTimelineController>();
                        sites = Resources.Load<LagoonveilSites>("LagoonveilSites");
                        // Requires the travellers' pass to begin exactly at six completions with
                        // two voyage friends already set up.
                        review.Require(scope.owner.State.CompletedCount == 6
                                    && review.voyageFriends.Length == 2,
                            "travellers' reading continues with Tide and Glimmer after six earned experiences");
                        // Order is zero-based, so mission 6 is the seventh experience.
                        current = scope.AcceptLiveMission(6);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        review.Require(scope.owner.TryGetHudPrompt(out GameplayHudPrompt prompt)
                                    && prompt.HasActionKey,
                            "actual dry Tide/Glimmer company offers travellers' reading");
                        review.Require(scope.owner.TryInteract(),
                            "Tide and Glimmer begin sustained reading beside the visible waiting marks");
                        // The sustained reading gets up to fifteen seconds of real time to award
                        // its receipt.
                        deadline = Time.realtimeSinceStartup + 15f;
                        return WaitForSeventhReceipt();
                    case 2:
                        state = -1;
                        return WaitForSeventhReceipt();
                    case 3:
                        state = -1;
                        route = sites.For(LagoonveilExperience.ReturnLoop);
                        review.Require(scope.owner.TryInteract(),
                            "the actual dry party begins the supported return loop");
                        // Travels the return loop from its second point on, then resumes at case
                        // 4.
                        current = review.TravelBamboohushLeg(route.points.Skip(1).ToArray(),
                            "Lagoonveil shared return loop", .4f, scope.HideJournalAfterSixthMission);
                        state = 4;
                        return true;
                    case 4:
                        state = -1;
                        // Landing clearance goes two units past the last point along the final
                        // segment's horizontal direction; points (0,0,0) then (0,1,4) give
                        // direction (0,0,1) and target (0,1,6).
                        Vector3 direction = Vector3.ProjectOnPlane(
                            route.points[^1] - route.points[^2], Vector3.up).normalized;
                        current = review.TravelBamboohushLeg(new[]
                        {
                            route.points[^1] + direction * 2f
                        }, "Lagoonveil return landing clearance", .25f, scope.HideJournalAfterSixthMission);
                        state = 5;
                        return true;
                    case 5:
                        state = -1;
                        current = review.RegroupBamboohushVoyage(scope.HideJournalAfterSixthMission);
                        state = 6;
                        return true;
                    case 6:
                        state = -1;
                        deadline = Time.realtimeSinceStartup + 15f;
                        return WaitForEighthReceipt();
                    case 7:
                        state = -1;
                        return WaitForEighthReceipt();
                }
            }

            /// <summary>
            /// Ticks with zero input each physics frame while fewer than seven are complete and the
            /// deadline holds, resuming at case 2.
            /// </summary>
            private bool WaitForSeventhReceipt()
            {
                if (scope.owner.State.CompletedCount < 7
                    && Time.realtimeSinceStartup < deadline)
                {
                    review.TickBamboohushVoyage(review.voyagePlayer.position, 0f, 0f);
                    current = review.MountainPhysicsFrame();
                    state = 2;
                    return true;
                }
                review.Require(scope.owner.State.CompletedCount == 7
                            && MissionTimelineController.IsComplete(
                                LagoonveilMissions.Order[6]),
                    "sustained actual travellers' company earns the seventh receipt");
                // Both friends must be following the player again before the next mission is
                // accepted.
                review.Require(review.voyageFriends.All(f => f.IsFollowingPlayer),
                    "shared reading returns both friends to ordinary following");
                // Accepts the eighth mission, then resumes at case 3 to start the return loop.
                current = scope.AcceptLiveMission(7);
                state = 3;
                return true;
            }

            /// <summary>
            /// Hides the journal each frame while waiting so it stays out of the way until the
            /// eighth receipt or the deadline, resuming at case 7.
            /// </summary>
            private bool WaitForEighthReceipt()
            {
                if (scope.owner.State.CompletedCount < 8
                    && Time.realtimeSinceStartup < deadline)
                {
                    scope.HideJournalAfterSixthMission();
                    review.TickBamboohushVoyage(review.voyagePlayer.position, 0f, 0f);
                    current = review.MountainPhysicsFrame();
                    state = 7;
                    return true;
                }
                review.Require(scope.owner.State.CompletedCount == 8
                            && MissionTimelineController.IsComplete(
                                LagoonveilMissions.Order[7]),
                    "three actual actors complete the ordered return and supported landing");
                // The readback checks the persisted count, not the in-memory expedition state.
                review.Require(HavenOccasionsState.TryRead(
                    DradeRaSave.LoadHavenOccasionsState(), out HavenOccasionsState e)
                    && e.Lagoonveil.CompletedCount == 8, "eight actual experiences survive saved-record readback");
                Debug.Log("LAGOONVEIL_FIRST_EIGHT_PROOF actualGlimmerShoreLesson=True controlledPhaseSetups=True continuousIslandMovement=True receiptSeeds=False fullHavenVoyage=False manualInput=False physicsSamples="
                          + review.voyageSteps);
                return false;
            }

            object IEnumerator<object>.Current { get { return current; } }
            void IEnumerator.Reset() { throw new NotSupportedException(); }
            object IEnumerator.Current { get { return current; } }
        }
        private sealed partial class MountainMarkerSteps : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// As in the sequences above, state selects the step to resume and current holds the
            /// value last handed to the running coroutine.
            /// </summary>
            private int state;
            private object current;
            public HavenOccasionsReview review;
            private HavenOccasionsReview.MountainMarkerLocals hen;
            private HavenOccasionController heo;
            private HavenJourneyPartyController hep;
            private DradeRaplayHud heq;
            private MissionTimelineController her;
            private WowDragonController hes;
            private Rigidbody het;
            private HavenMountainMarkerSites heu;
            private float hev;
            private string hew;
            private string hex;
            private int[] hey;
            private int hez;
            private int hfa;
            /// <summary>
            /// The initial state picks the step the first MoveNext runs.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            public MountainMarkerSteps(int initialState) { state = initialState; }
            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose() { }
        }
    }
}
