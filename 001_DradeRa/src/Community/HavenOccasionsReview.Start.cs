/*
 * Runs one scripted review of the game inside Unity and reports whether its checks passed. Start
 * reads the command-line flags to pick exactly one review routine, then drives it and any routines
 * nested inside it from one loop, so a failure anywhere is caught and recorded in one place.
 * Review routines call Require to assert conditions, Move to place actors and Capture to save
 * frames, all writing into the output folder. When the routine ends or throws, Start writes
 * Result.txt or Failure.txt, logs the elapsed time and quits with exit code 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine, so the review can wait across frames
        /// here and then end the application itself.
        /// </summary>
        IEnumerator Start()
        {
            // Time.realtimeSinceStartup is wall-clock time that Time.timeScale does not affect, so
            // the REVIEW_TIMING seconds stay correct even when routines speed up or pause game
            // time.
            float reviewStarted = Time.realtimeSinceStartup;
            // Projection and render validations can have brief OS frames that do not
            // mean Unity's fixed-frame replay loop must stop making progress.
            Application.runInBackground = true;
            // This has to come first, because Failure.txt, Result.txt and every Capture PNG are
            // written into output. CreateDirectory also creates any missing parent folders and
            // does nothing if the folder already exists.
            Directory.CreateDirectory(output);
            // Holds the chain of running enumerators, with the innermost one on top. Driving
            // nested routines by hand, rather than handing them to Unity, keeps all of them inside
            // the single try/catch below.
            Stack<IEnumerator> pending = new Stack<IEnumerator>();
            // The first element is the executable path, so only the later elements can match a
            // flag, and each Contains check must match the whole argument exactly.
            string[] launchArguments = System.Environment.GetCommandLineArgs();
            // The first flag that matches wins, in this order. If both the Lagoonveil and
            // Bamboohush flags are passed, only the Lagoonveil cave routine runs. The Bamboohush
            // voyage flag is looked at only when the Bamboohush flag is also present. The Fern
            // care and Fern picnic flags both pick the same routine. With no known flag, Run is
            // the default.
            pending.Push(launchArguments.Contains(CloudfernFoundationFlag)
                ? RunCloudfernFoundation()
                : launchArguments.Contains(LagoonveilFlag)
                    ? RunLagoonveilCave()
                    : launchArguments.Contains(BamboohushFlag)
                        ? launchArguments.Contains(BamboohushVoyageFlag)
                            ? RunBamboohushVoyage(HavenFriend.Rosie, false, 0)
                        : RunBamboohush()
                    : launchArguments.Contains(CommunityTraditionsFlag) ? RunCommunityTraditions() :
                      launchArguments.Contains(FamilyGiftFlag) ? RunFamilyGift() :
                      launchArguments.Contains(IslandPicnicFlag) ? RunIslandPicnic() :
                      launchArguments.Contains(PersonalTraditionFlag) ? RunPersonalTradition() :
                      launchArguments.Contains(VolcanoKeepsakeFlag) ? RunVolcanoKeepsake() :
                      launchArguments.Contains(MountainMarkerFlag) ? RunMountainMarker() :
                      launchArguments.Contains(WarmMountainFlag)
                        ? launchArguments.Contains("-havenMountainWalkingPartyOnly")
                            ? RunMountainWalkingParty()
                            : RunWarmMountain()
                      : launchArguments.Contains(FernCareFlag) || launchArguments.Contains(FernPicnicFlag) ? RunFernSharedCare() :
                      launchArguments.Contains(IslandRestorationFlag) ? RunIslandRestoration() :
                      launchArguments.Contains(IslandMeetingFlag) ? RunIslandMeeting() :
                      launchArguments.Contains(TableGroundFlag) ? RunTableGround() :
                      launchArguments.Contains(ThankYouFlightFlag) ? RunGaleThankYouFlight() :
                      launchArguments.Contains(GatheringFlag) ? RunGaleGathering() :
                      launchArguments.Contains(JourneyChoicesFlag) ? RunJourneyChoices() :
                      launchArguments.Contains(GiftDisplaysFlag) ? RunGiftDisplays() :
                      launchArguments.Contains(FlowersFlag) ? RunWindFlowers() :
                      launchArguments.Contains(ShoreFlag) ? RunShoreFinds() :
                      launchArguments.Contains(BirthdayFlag) ? RunBirthdayConversations() :
                      Run());
            // Set only by the catch below. It picks whether Result.txt is written and which exit
            // code is used.
            bool failed = false;
            // The loop ends when the outermost routine finishes, or earlier when any routine
            // throws.
            while (pending.Count > 0)
            {
                // Reset on every pass so that a value yielded on an earlier step is never yielded
                // again.
                object current = null;
                bool advanced;
                IEnumerator nested;
                // C# does not allow yield return inside a try block that has a catch clause. So
                // only MoveNext and Current are guarded here, and the yield happens after the try.
                // An exception from any nested routine, including one thrown by Require, comes out
                // of this call.
                try { advanced = pending.Peek().MoveNext(); if (advanced) { current = pending.Peek().Current; } }
                catch (Exception exception)
                {
                    // After a failure, Result.txt is never written and the process exits with code
                    // 1.
                    failed = true;
                    // Records the full exception text, including its stack trace, so a run outside
                    // the Editor still leaves a readable reason next to the captures.
                    File.WriteAllText(Path.Combine(output, "Failure.txt"), exception.ToString());
                    Debug.LogException(exception);
                    // Stops advancing every enumerator still on the stack. None of them is
                    // resumed, so the rest of the review is skipped.
                    break;
                }
                // A finished routine is popped and its parent is advanced on the very next pass,
                // in the same frame, so a nested routine that completes costs no extra frame.
                if (!advanced) { pending.Pop(); continue; }
                // Yielding a routine such as Capture(name) makes it run to completion before its
                // caller continues, just as a plain nested coroutine would.
                nested = current as IEnumerator;
                // Any value that is not an enumerator, such as null or a WaitForEndOfFrame, goes
                // to Unity, which suspends this loop for that frame or wait. For example, Capture
                // yields WaitForEndOfFrame, which passes through here to Unity.
                if (nested != null) { pending.Push(nested); } else { yield return current; }
            }
            // Puts game time back to normal speed before reporting and quitting, whatever the
            // review routines left it at, and whether or not they failed.
            Time.timeScale = 1f;
            // Result.txt is written only on success. A failed run has just Failure.txt.
            if (!failed)
            {
                // The report text is "Execution=" plus the Editor or standalone mode, then ".
                // PASS: ", then the recorded checks joined with "; ". For example, checks A and B
                // give ". PASS: A; B". A scope note chosen by flag then follows. With the
                // Cloudfern foundation flag, -cloudfernCollisionOnly and
                // -cloudfernRockContactOnly, the note is the two rock landings text. Without the
                // rock flag it is the four cascade exits text. Runs that match neither Cloudfern,
                // Lagoonveil nor the Bamboohush voyage flag get the generic controlled-positioning
                // note.
                File.WriteAllText(Path.Combine(output, "Result.txt"), "Execution=" + (Application.isEditor ? "EditorPlayMode" : "RebuiltStandalone") + ". PASS: " + string.Join("; ", checks)
                    + (launchArguments.Contains(CloudfernFoundationFlag)
                        ? (launchArguments.Contains(CloudfernWelcomeFlag)
                            ? launchArguments.Contains("-cloudfernLogContactOnly")
                                ? ". Controlled native bank fixture: actual player/Gale/Violet log round trip only. Prior mission/welcome-arrival facts are explicitly seeded. No actual voyage, welcoming rest, mission completion, manual or device-performance acceptance.\n"
                                : ". Actual player/Gale/Violet welcoming rest, pause and repeat-without-reward. Prior01–09 and swimming lessons are controlled prerequisites. Journey is actual only without the rest-only flag; that flag explicitly seeds prior welcome arrival. No welcoming-rest receipt seed, subsequent actor relocation or native/manual acceptance.\n"
                            : launchArguments.Contains(CloudfernHomeFlag)
                                ? launchArguments.Contains(CloudfernHomePracticeFlag)
                                    ? ". Actual supported practice approach and normal local shared flight only. Return/ribbon and earlier01–08 are explicitly seeded prerequisites; no practice receipt seed or later actor relocation. No manual/native/performance acceptance.\n"
                                    : ". Actual Cloudfern-to-Haven return, ribbon fitting and normal local shared flight practice. Earlier01–08/growth are controlled prerequisites, no mission09 receipt seed or later actor relocation. Ocean review clock rate4, controller pace unchanged; no manual/native/performance acceptance.\n"
                            : launchArguments.Contains(CloudfernPerchFlag)
                                ? ". Actual player/Gale/Violet local finds and supported shared repair, interruption/pause and saved projection lifecycle. Missions01–07 are explicitly controlled prerequisites, not re-proved. No new perch receipt seed, full scene reentry, manual or native acceptance.\n"
                            : launchArguments.Contains("-cloudfernLoopMissionOnly")
                                ? ". Actual missions03–06 followed by continuous player/Gale/Blaze grounded out-and-back route and two shared rests. Earlier invitation/arrival/growth are controlled prerequisites; no loop receipt, movement or geometry override; no manual acceptance.\n"
                            : launchArguments.Contains("-cloudfernGlideMissionOnly")
                                ? ". Actual missions03–05 followed by normal guarded player take-off, shared upper-route flight/glide and supported landing. Earlier invitation/arrival and growth are controlled prerequisites. No ability, energy, speed or rig override; no manual acceptance.\n"
                            : launchArguments.Contains("-cloudfernRestMissionOnly")
                                ? ". Actual missions03/04 followed by grounded mid-canopy journey and watched quiet/gust fern observation. Earlier invitation/arrival and growth are controlled prerequisites. Cue captures are secondary renders, not manual acceptance.\n"
                            : launchArguments.Contains("-cloudfernCrossingMissionOnly")
                                ? ". Actual mission03 observation followed by mission04 continuous trunk crossing and regroup using real fixed-step player/two-follower motion. Earlier invitation/arrival and growth are controlled prerequisites. No manual acceptance.\n"
                            : launchArguments.Contains("-cloudfernGuideMissionOnly")
                                ? ". Actual mission03 journal/HUD/owned-flight observation, interruption rejection and saved demonstration after controlled prior invitation/arrival prerequisites. No manual whole-voyage acceptance.\n"
                            : launchArguments.Contains("-cloudfernGuideCourseOnly") || launchArguments.Contains("-cloudfernGuideMissionOnly")
                                ? ". Actual owned Gale guide course and interruption return on loaded Cloudfern after one controlled setup. Prior lessons/growth are fixture prerequisites. No mission03 receipt or manual proof.\n"
                            : launchArguments.Contains("-cloudfernShoreOnly")
                                ? ". Focused actual player/Gale swim-to-walk contact and dry regroup after one controlled offshore setup; no arrival receipt, full voyage, manual or standalone proof.\n"
                            : launchArguments.Contains("-cloudfernArrivalOnly")
                                ? ". Continuous Haven-to-Cloudfern travel with actual Gale, earned island invitation/arrival receipts and canonical readback. Prior family/Gale lessons are explicit fixture prerequisites, not re-proved. No manual input or ordinary-slot UI acceptance.\n"
                            : launchArguments.Contains("-cloudfernInvitationOnly")
                                ? ". Actual Gale horizon invitation through journal/HUD/save, legacy optional-field migration and malformed-null rejection. Prior family completion is a fixture prerequisite; no Cloudfern receipt seed, arrival, remaining missions, ordinary save-slot UI, manual input or standalone acceptance.\n"
                            : launchArguments.Contains("-cloudfernCollisionOnly")
                                ? launchArguments.Contains("-cloudfernRockContactOnly")
                                    ? ". Two actual rock landings with the normal player controller and saved collision geometry. Controlled starts; no cascade or manual-play acceptance.\n"
                                    : ". Four actual Cloudfern cascade exits and two rock landings with separate controlled starts, existing current or normal approach input, and production physics. No manual traversal or other-island acceptance.\n"
                            : launchArguments.Contains("-cloudfernV46RiverOnly")
                                ? ". Installed elevated river: controlled initial pool setup, actual learned player/Gale swimming and passive physics drift, no mission awards or manual traversal acceptance.\n"
                            : launchArguments.Contains("-cloudfernV46InstalledViewsOnly")
                                ? ". Installed V46 scenery: real stream unload/reload, shared terrain, retained wildlife/practicals and controlled activity poses through the production camera. Frames require visual inspection; no manual traversal acceptance.\n"
                            : launchArguments.Contains("-cloudfernV46ShoreOnly")
                                ? ". V46 candidate shore contact with one controlled offshore setup and prior swimming-lesson prerequisites. Actual player/Gale swimming-to-walking and dry regroup; no island arrival awards, installed streaming, manual input or standalone acceptance.\n"
                            : launchArguments.Contains("-cloudfernV46TraversalOnly")
                                ? ". V46 candidate physical course with one controlled initial landing, then continuous production player/Gale/Blaze movement. No island mission awards, installed streaming, manual input or standalone acceptance.\n"
                            : launchArguments.Contains("-cloudfernV46ViewsOnly")
                                ? ". V46 staged scenery with fitted commissioned log in the actual Editor game, using an isolated save and secondary renders. No mission/party traversal, streaming replacement, new ocean-depth or standalone acceptance.\n"
                            : launchArguments.Contains("-cloudfernViewsOnly")
                                ? ". Actual loaded scenery/chameleon motion and ten controlled views. Capture source=" + (Application.isEditor ? "secondary Editor render" : "presented standalone frame") + ". No whole-route, narrative or manual acceptance; visual acceptance requires image inspection.\n"
                            : launchArguments.Contains("-cloudfernTraversalOnly")
                                ? ". One controlled landing followed by continuous production player/two-follower ground traversal. No voyage, mission, manual input or standalone acceptance.\n"
                                : ". Actual Cloudfern production streaming and collision with controlled presence fixtures. No physical player/party traversal, missions, manual input or standalone acceptance.\n")
                        : launchArguments.Contains(LagoonveilFlag)
                            ? (launchArguments.Contains("-lagoonveilHavenVoyageOnly")
                                ? ". One controlled initial Haven invitation; subsequent continuous monitored outward/landing/return production movement. Actual ocean route planning, no speed/skill/receipt overrides. Not manual input, all-ten proof or device performance.\n"
                            : launchArguments.Contains("-lagoonveilSaveContextOnly")
                                ? ". Earned invitation and actual active landing owner across two isolated save contexts. No ordinary five-slot selector, completed physical voyage, remaining missions, manual or standalone acceptance.\n"
                            : launchArguments.Contains("-lagoonveilStreamingOnly")
                                ? ". Native preloaded-floor ownership plus actual Lagoonveil unload/re-entry/depth binding and unavailable fallback. Controlled presence transforms, Editor-only configuration. No physical voyage, mission, save-slot-switch, manual input or standalone acceptance.\n"
                            : launchArguments.Contains("-lagoonveilNookShoreOnly")
                                ? ". Actual Violet lesson and controlled nook setup with continuous Tide/Violet shore loop. No island receipt or prepared-nook seed, full voyage, manual or standalone proof.\n"
                            : launchArguments.Contains("-lagoonveilGlimmerLessonOnly")
                                ? ". Actual controlled natural-shore Glimmer swimming lesson only. No island receipt, voyage, manual input or standalone acceptance.\n"
                            : launchArguments.Contains("-lagoonveilLandingPartyOnly")
                                ? ". Actual Glimmer lesson, invitation and continuous three-actor landing/practice with three actual receipts. Separate controlled lesson/invitation/offshore setups; no all-ten, full Haven voyage, manual or standalone acceptance.\n"
                            : launchArguments.Contains("-lagoonveilAllTenMissionsOnly")
                                ? ". Ten actual mission receipts and earned Glimmer/Violet lessons. Separate controlled lesson/invitation/offshore/nook/remembered setups; continuous monitored movement within phases. Not full Haven voyage, manual input, reference fidelity or standalone acceptance.\n"
                            : launchArguments.Contains("-lagoonveilFirstEightMissionsOnly")
                                ? ". Actual Glimmer shore lesson and eight mission receipts. Separate controlled lesson/invitation/offshore setups; continuous island movement thereafter. Not full Haven voyage, manual input, all-ten or standalone acceptance.\n"
                            : launchArguments.Contains("-lagoonveilStoryViewsOnly")
                                ? ". Controlled actual-camera day/new/full-moon story-art views. No mission, voyage, manual play or standalone acceptance.\n"
                            : launchArguments.Contains("-lagoonveilBankViewsOnly")
                                ? ". Controlled ground/aerial camera views of the actual loaded bank. No swimming skill, mission receipt, voyage, manual input or standalone acceptance.\n"
                            : launchArguments.Contains("-lagoonveilPartyBankOnly") || launchArguments.Contains("-lagoonveilHiddenPartyBankOnly") || launchArguments.Contains("-lagoonveilSecondCluePartyOnly")
                                ? ". Actual earned Glimmer lesson, then separate controlled three-actor bank setup and continuous swim/dry-regroup/exit. No island receipt, full voyage, manual input or standalone acceptance.\n"
                            : launchArguments.Contains("-lagoonveilBankDiagnosticsOnly")
                                ? ". Controlled native bank locomotion diagnostic. No mission, full voyage, manual play or standalone acceptance.\n"
                            : launchArguments.Contains("-lagoonveilFirstSixMissionsOnly")
                                ? ". Actual first six receipts with continuous island movement after separate offshore setup. Scripted steering; not full Haven voyage, manual input, all-ten, art or standalone acceptance.\n"
                            : launchArguments.Contains("-lagoonveilFirstFiveMissionsOnly")
                                ? ". Actual first five mission receipts, continuous island movement after separate offshore setup. Scripted steering; not full Haven voyage, manual input, all-ten or standalone acceptance.\n"
                            : launchArguments.Contains("-lagoonveilLandingPracticeOnly")
                                ? ". Actual invitation followed by a separate controlled offshore start and continuous production landing/practice. Scripted steering; not full Haven voyage, manual input or all-ten proof.\n"
                            : launchArguments.Contains("-lagoonveilInvitationOnly")
                                ? ". Controlled initial dry Haven placement; actual journal/HUD/company invitation and saved receipt. No physical journey or remaining-mission proof.\n"
                            : launchArguments.Contains("-lagoonveilNaturalShoreLandingOnly")
                                ? ". Controlled initial offshore setup, then continuous production swimming and walking onto the native southern rim with Tide and dry regrouping. Scripted steering; not full Haven voyage, manual input or mission acceptance.\n"
                            : launchArguments.Contains("-lagoonveilReefsOnly")
                                ? ". Scoped live reef review with actual marine movement and clearance sampling. Controlled initial island setup; no cave traversal, Haven journey or mission acceptance.\n"
                            : launchArguments.Contains("-lagoonveilNaturalCaveClay")
                                ? ". Diagnostic opaque clay of actual native terrain and cave meshes, ocean temporarily hidden. No artistic, passage, mission or standalone acceptance.\n"
                            : launchArguments.Contains(LagoonveilViewsFlag)
                                ? ". Controlled camera views of actual ocean and canonical lighting; execution mode recorded above. Presented native frames require the explicit presented-frame flag. No passage or mission acceptance.\n"
                                : ". Controlled initial cave-mouth setup, subsequent continuous production locomotion with Tide. Scripted steering; not manual input, full Haven voyage or mission acceptance.\n")
                        : launchArguments.Contains(BamboohushVoyageFlag)
                            ? launchArguments.Contains(BamboohushLandingFlag) || launchArguments.Contains(BamboohushHomecomingFlag)
                                ? ". Real shore lesson followed by a separate controlled offshore setup and production shore arrival. Not a continuous ocean trip or manual input.\n"
                                : ". Controlled initial natural-shore setup; subsequent production locomotion and lesson. Scripted steering, not manual input.\n"
                            : ". Controlled actor positioning and calendar API, not manual input/travel.\n"));
            }
            // Logged whether the run passed or failed, so one log line gives the outcome, the
            // number of checks and the elapsed real time to two decimal places.
            // nativeFrameCaptures is true only outside the Editor.
            Debug.Log($"REVIEW_TIMING fixture=HavenOccasions passed={!failed} checks={checks.Count} " +
                $"seconds={(Time.realtimeSinceStartup - reviewStarted):F2} nativeFrameCaptures={!Application.isEditor}");
            // The exit code, 1 on failure and 0 on success, lets a calling script tell the outcome
            // apart without reading the files. Unity ignores Application.Quit in the Editor, so
            // play mode has to be stopped another way there.
            Application.Quit(failed ? 1 : 0);
        }

        /// <summary>
        /// The message is both the failure text and the pass record. A failed condition throws
        /// before anything is recorded, so checks holds only conditions that passed, in the order
        /// they were checked.
        /// </summary>
        void Require(bool condition, string message)
        {
            // When this is called while Start is advancing a review routine, the exception
            // surfaces from MoveNext in Start's loop. There it becomes Failure.txt and exit code
            // 1, and no later step runs.
            if (!condition) throw new InvalidOperationException(message);
            // Each passing check is also logged with a fixed prefix, so the log shows how far a
            // run got even if it later fails.
            checks.Add(message); Debug.Log("HAVEN_OCCASIONS_REVIEW PASS " + message);
        }

        /// <summary>
        /// Teleports an actor so that the transform and the physics state agree at once, instead of
        /// waiting for the next physics step to catch up.
        /// </summary>
        static void Move(Transform actor, Vector3 position)
        {
            // This alone can leave the Rigidbody at its old pose for interpolation and physics,
            // which is why the body is also set below.
            actor.position = position;
            // Only the actor's own object is searched, so a Rigidbody on a child or parent object
            // is not moved here.
            Rigidbody body = actor.GetComponent<Rigidbody>();
            // Actors without a Rigidbody are only moved by their transform, and then physics is
            // synced.
            if (body)
            {
                // Setting the body position as well keeps the physics engine from moving the actor
                // back to where it was before the teleport.
                body.position = position;
                // Clears leftover speed so that a dynamic body does not slide off the spot it was
                // placed on. Kinematic bodies are moved by code, not by velocity, so their
                // velocity is left unchanged.
                if (!body.isKinematic) body.linearVelocity = Vector3.zero;
            }
            // Pushes the transform changes into the physics scene right away, so raycasts or
            // overlap checks made in the same frame see the new position.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Saves the presented game view as output/name.png, replacing any file with that name. It
        /// is meant to be yielded from a review routine, so Start's loop drives it as a nested
        /// routine.
        /// </summary>
        IEnumerator Capture(string name)
        {
            // Waiting until rendering for this frame is done means the screenshot holds the
            // finished frame and not a partial one.
            yield return new WaitForEndOfFrame();
            // This creates a new Texture2D the size of the screen, which is not garbage collected
            // and so must be destroyed by hand.
            var shot = ScreenCapture.CaptureScreenshotAsTexture();
            // finally frees the texture even if PNG encoding or the file write throws. The
            // exception still reaches Start and fails the run.
            try { File.WriteAllBytes(Path.Combine(output, name + ".png"), shot.EncodeToPNG()); }
            finally { Destroy(shot); }
            // Waits one more frame before the caller continues, so the step after a capture does
            // not start inside the same end-of-frame stage.
            yield return null;
        }
    }
}
