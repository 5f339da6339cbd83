/*
 * When the command line carries Flag, this harness seeds an isolated save with fixture progress
 * chosen by further switches and then leaves a persistent component behind. Bootstrap does all
 * save writes before Run reloads the scene, so the scene starts from that seeded state. Start
 * steps Run and every nested routine by hand from an explicit stack. Any exception is caught
 * there, written to Failure.txt, and ends the application with exit code 1. Run first checks that
 * the party controller owns the save, then hands off to one Verify routine chosen by switch, or
 * else runs the default invitation, dismissal and reload sequence. Require asserts and records
 * each check, and Result.txt lists them after a pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Weather;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    // Hosted native proof for the actual persistent scene objects. Selection is
    // a controlled shortcut; the route check and all ownership/follow
    // transitions are production code, while human gameplay input is supplied by
    // Unity/WebGL after this helper exits.
    public sealed partial class HavenJourneyPartyReview : MonoBehaviour
    {
        /// <summary>
        /// Runs once after the first scene has loaded. Without Flag it returns at once and touches
        /// nothing, so normal play is unaffected.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            var args = System.Environment.GetCommandLineArgs();
            // The argument right after Flag is the output directory. When Flag is the last
            // argument, the run stops with an exception before any save is written.
            int index = Array.IndexOf(args, Flag);
            if (index < 0) return;
            if (index + 1 >= args.Length) throw new ArgumentException("Journey party review output required.");
            // The isolated scope has to begin before ClearKnownProgress and every SetInt or Save
            // call below, so the whole fixture is written inside it.
            reviewSaveScope = CreateReviewSaveScope();
            DradeRaSave.BeginIsolatedContractTest(reviewSaveScope);
            DradeRaSave.ClearKnownProgress();
            DradeRaSave.SaveWorldClock(0.5f, 40, true);
            if (args.Contains("-havenCommunityActivityReceipts"))
            {
                var occasions = HavenOccasionsState.Create();
                occasions.Remember(HavenMemoryKind.FirstCamp, 38, 3);
                occasions.Remember(HavenMemoryKind.DawnBreakfast, 38, 35);
                // Both the shared meal and the tradition choice have to be accepted. If either is
                // refused, the throw happens here in the static bootstrap, before any component
                // exists, so no Failure.txt is written.
                if (!occasions.RecordCommunitySharedMeal(39, 3) || !occasions.ChooseCommunityTradition(HavenCommunityTradition.HavenMeal, 39, 3))
                    throw new InvalidOperationException("Invalid controlled prior tradition fixture.");
                DradeRaSave.SaveHavenOccasionsState(occasions.ToJson());
            }
            if (args.Contains("-havenFishingMealPartyOnly") || args.Contains("-havenCampFishingMealOnly"))
            {
                // The source session ended before the save could identify the
                // character. Replace that historical unknown with actual prior
                // community/activity evidence.
                DradeRaSave.MarkCanonicalActivity(10);
            }
            if (args.Contains("-havenAssignedCampEnvelopesOnly"))
            {
                // The weather is evaluated from the seed picked by SelectAssignedCampWeatherSeed
                // and stored as JSON, so the scene reads this weather rather than producing its
                // own.
                var envelopeWeather = HavenWeatherSchedule.Evaluate(SelectAssignedCampWeatherSeed(), 40, 0.375f, 12);
                DradeRaSave.SaveHavenWeatherState(JsonUtility.ToJson(envelopeWeather));
            }
            // Marks every mission under Resources/Missions complete, with these left open for the
            // run to earn: moonlight-communal-camp in every run, the island and birthday missions
            // under -havenDawnBreakfastOnly, haven-around-the-campfire under
            // -havenCampfireStoriesOnly, and haven-first-night-away under
            // -havenOvernightVisitOnly.
            foreach (var definition in Resources.LoadAll<DradeRa.Missions.MissionDefinition>("Missions").Where(definition => !(args.Contains("-havenDawnBreakfastOnly") && (HavenIslandMissions.Contains(definition.MissionId) || HavenBirthdayMissions.Contains(definition.MissionId)))
                && !(args.Contains("-havenCampfireStoriesOnly") && definition.MissionId == "haven-around-the-campfire")
                && definition.MissionId != "moonlight-communal-camp"
                && !(args.Contains("-havenOvernightVisitOnly") && definition.MissionId == "haven-first-night-away")))
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Complete." + definition.MissionId), 1);
            // For these switches the communal camp is built up stage by stage: collect and deliver
            // timber, choose the site, confirm the quiet space, raise timber. Only after that is
            // its mission marked complete. This is the one place that mission is completed.
            if (args.Contains("-havenShelterCameraEdgesOnly") || args.Contains("-havenCommunalCampEnvelopeOnly")
                || args.Contains("-havenCommunalCampCameraOnly") || args.Contains("-havenJourneyCampOnly")
                || args.Contains("-havenJourneyFormationOnly") || args.Contains("-havenAwayRestServiceOnly")
                || args.Contains("-havenOvernightVisitOnly") || args.Contains("-havenDawnBreakfastOnly"))
            {
                var camp = MoonlightCommunalCampState.Create();
                camp.TryAdvance(MoonlightCampBuildStage.Unstarted);
                camp.TryCollectTimberPack();
                camp.TryDeliverTimberPack();
                camp.TryAdvance(MoonlightCampBuildStage.SiteChosen);
                camp.TryConfirmQuietSpace();
                camp.TryAdvance(MoonlightCampBuildStage.TimberRaised);
                DradeRaSave.SaveMoonlightCommunalCampState(camp.ToJson());
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Complete.moonlight-communal-camp"), 1);
            }
            // This list is not the same as the one above. -havenCampConstructionOnly is in it but
            // not in the camp block, so that run gets both stage values of 3 while the camp stays
            // unbuilt for it to construct.
            if (args.Any(a => a == "-havenShelterCameraEdgesOnly" || a == "-havenCampConstructionOnly"
                || a == "-havenJourneyCampOnly" || a == "-havenCommunalCampCameraOnly" || a == "-havenCommunalCampEnvelopeOnly" || a == "-havenJourneyFormationOnly" || a == "-havenAwayRestServiceOnly" || a == "-havenOvernightVisitOnly" || a == "-havenDawnBreakfastOnly"))
            {
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.MoonlightRecovery.Stage"), 3);
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.CabinCat.Stage"), 3);
            }
            // Under the dawn breakfast switch, a camp visit state is saved that records one
            // completed visit and no party in progress.
            if (args.Contains("-havenDawnBreakfastOnly"))
                DradeRaSave.SaveHavenCampVisitState("{\"version\":1,\"stage\":0,\"partyMask\":0,\"departureDay\":-1,\"restUntilDay\":-1,\"completedVisits\":1,\"lastCompletedDay\":40}");
            // Indices 0 to 6 are marked resident and hatched. The arrival feed count is written
            // only for 1 to 6, because i > 0 skips index 0.
            for (int i = 0; i < 7; i++)
            {
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteResidentKeyPrefix + i, 1);
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.DragonetteHatchedKeyPrefix + i, 1);
                if (i > 0) DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Dragonette.ArrivalFeedCount." + i), 1);
            }
            if (args.Contains("-havenOvernightVisitOnly"))
            {
                // -havenMixedAgeCampOnly is read only inside the overnight branch. With it, only
                // index 6 is moved to Young. Without it, all seven indices are advanced to Adult.
                if (args.Contains("-havenMixedAgeCampOnly"))
                    DradeRaSave.TryAdvanceDragonetteDevelopmentStage(6, DradeRa.Creatures.Dragonettes.DragonetteDevelopmentStage.Young);
                else for (int f = 0; f < 7; f++)
                    DradeRaSave.TryAdvanceDragonetteDevelopmentStage(f, DradeRa.Creatures.Dragonettes.DragonetteDevelopmentStage.Adult);
            }
            if (args.Contains("-havenPhysicalCampJourneyOnly"))
            {
                // Records community swimming for Violet, Fern and Tide, cast to their int
                // identifiers.
                foreach (var id in new[] { HavenFriend.Violet, HavenFriend.Fern, HavenFriend.Tide })
                    DradeRaSave.RecordCommunitySwimming((int)id);
            }
            if (args.Contains("-havenPoweredFlightOnly"))
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.GaleYoungKey, 1);
            // DontDestroyOnLoad keeps this object alive through the scene loads in Run. output is
            // set right after AddComponent, which is before Unity calls Start on this component.
            var go = new GameObject("Haven Journey Party Review");
            DontDestroyOnLoad(go);
            go.AddComponent<HavenJourneyPartyReview>().output = Path.GetFullPath(args[index + 1]);
        }

        /// <summary>
        /// This acts only in the physical camp journey run, and only while the mission modal is
        /// open and haven-first-night-away is already complete. In that case it calls the
        /// controller's private Hide through reflection with the Private binding flags. When no
        /// controller is found, nothing happens.
        /// </summary>
        void CloseContinuousJourneyCompletion()
        {
            // This proof uses actual timers and locomotion, but supplies the
            // website's accessibility choice so it can observe the rest party.
            // Remove only the idempotent completion modal once the asserted
            // learned return milestone has been reached-including the same
            // boundary over a lost-progress landbridge retry. A real player
            // closes the identical tested modal.
            if (!System.Environment.GetCommandLineArgs().Contains("-havenPhysicalCampJourneyOnly")
                || !DradeRa.Missions.MissionTimelineController.IsModalOpen
                || !DradeRa.Missions.MissionTimelineController.IsComplete("haven-first-night-away"))
                return;
            var ride = UnityEngine.Object.FindFirstObjectByType<DradeRa.Missions.MissionTimelineController>();
            if (ride) typeof(DradeRa.Missions.MissionTimelineController).GetMethod("Hide", Private).Invoke(ride, null);
        }

        IEnumerator Start()
        {
            // runInBackground keeps coroutines and timers going while the player window is out of
            // focus, so an unattended run does not stall.
            Application.runInBackground = true;
            Directory.CreateDirectory(output);
            var args = System.Environment.GetCommandLineArgs();
            // The manual control review replaces the whole automated path. It runs without the
            // stack runner below and writes no Result.txt from here.
            if (args.Contains("-havenManualControlReview"))
            {
                yield return RunManualControls();
                yield break;
            }
            int frameIndex = Array.IndexOf(args, "-havenJourneyReviewFrameRate");
            // Only an integer from 15 to 120 is used. For example, "-havenJourneyReviewFrameRate
            // 30" sets 30 fps, while 200, "fast" or a missing value leaves the default.
            if (frameIndex >= 0 && frameIndex + 1 < args.Length && int.TryParse(args[frameIndex + 1], out int frameRate)
                && frameRate >= 15 && frameRate <= 120)
                Application.targetFrameRate = frameRate;
            // C# does not allow yield return inside a try that has a catch. So MoveNext is called
            // inside try, and the yielded values are passed to Unity outside it. Without this, an
            // exception thrown deep in a nested routine could not be written to Failure.txt.
            var stack = new Stack<IEnumerator>();
            stack.Push(Run());
            bool failed = false;
            while (stack.Count > 0)
            {
                object item = null;
                bool advanced;
                try
                {
                    // Only the routine at the top of the stack is advanced. Its callers wait until
                    // it finishes and is popped.
                    advanced = stack.Peek().MoveNext();
                    if (advanced) item = stack.Peek().Current;
                }
                catch (Exception e)
                {
                    // On the first exception the rest of the stack is dropped. The stack trace is
                    // written before the loop breaks, and Result.txt is then skipped.
                    failed = true;
                    File.WriteAllText(Path.Combine(output, "Failure.txt"), e.ToString());
                    Debug.LogException(e);
                    break;
                }
                if (!advanced)
                {
                    // A finished routine is popped and its caller resumes in the same frame, so
                    // nesting adds no extra frames.
                    stack.Pop();
                    continue;
                }
                // A yielded IEnumerator is run in place as a sub-step. Any other value, such as
                // WaitForSecondsRealtime or a scene AsyncOperation, goes up to Unity's scheduler.
                // For example, Run yielding VerifyOvernightVisit() pushes it, and its waits then
                // reach Unity one at a time.
                if (item is IEnumerator nested) stack.Push(nested);
                else yield return item;
            }
            // Time scale is set back to normal before quitting, whether the run passed or failed.
            Time.timeScale = 1f;
            if (!failed)
            {
                // The first matching switch in this chain picks the caveat text, and the last
                // string is the default. The overrides below replace that choice, so with
                // -havenPoweredFlightOnly the flight text wins whatever else matched. The
                // community activity note is appended to whichever text remains.
                var shortRoute = args.Contains("-havenCampFishingMealOnly") ? "Controlled island approach; actual mixed-age doorway entry, settled leases, competing household meal requests and physical departure. No original session trigger, continuous ocean crossing, shared overnight meal or manual input proof."
                    : args.Contains("-havenFishingMealPartyOnly") ? "Actual HUD invitations and background fishing meal requests in the shipping scene; controlled prerequisite progress. No identification of the original session trigger, ocean crossing or overnight proof."
                        : args.Contains("-havenSavedPartyBusyOnly") ? "Controlled owned resident activities and invocation of the production startup restore coroutine; delayed readiness, pause, dismissal and retained saved invitations. No original roster-loss trigger, manual input or ocean-trip proof."
                            : args.Contains("-havenShelterCameraEdgesOnly") ? "Controlled grounded, non-penetrating shelter positions; production camera orbit and recovery from outside. No manual locomotion, mouse-input or camping-night proof."
                                : args.Contains("-havenCampOutsideArrivalOnly") ? "Controlled starting positions and post-settle displacement; production blocked-entry waiting, dynamic player ramp entry, friend re-settling and physical departure. No meal, overnight, homecoming, ocean-trip or manual-input proof."
                                : args.Contains("-havenDawnBreakfastMealOnly") ? "Controlled actor positions and calendar API; actual physical party routes, swimming/captures, cooking and meal. No continuous island crossing or manual-input proof."
                                : args.Contains("-havenDawnBreakfastOnly") ? "Controlled actor positions and supported legacy first-camp fixture; actual group entry/exit and breakfast ownership/cancellation. Fresh fishing/cooking/native visual proof pending."
                                : args.Contains("-havenCampRampProbeOnly") ? "Controlled island start; actual ramp locomotion and group entry; no ocean-trip proof."
                                    : args.Contains("-havenAssignedCampEnvelopesOnly") ? "Controlled fixture placement; actual assigned animated group and lunar/weather review; no ocean-trip proof."
                                    : args.Contains("-havenPhysicalCampJourneyOnly") ? "Controlled initial Haven placement and older earned-progress fixture; continuous outward/return locomotion, real overnight camp and homecoming; scripted steering, not manual input."
                                    : args.Contains("-havenCampHeaderOnly") ? "Controlled camp approach placement; actual doorway entry, settling and company header; no shared meal, night, homecoming or ocean-trip proof."
                                    : args.Contains("-havenCampfireStoriesOnly") ? "Controlled island travel placement and calendar advancement; actual doorway entry, paid meal, companion contributions and saved story choices; no rest, homecoming, ocean-trip or native-input proof."
                                    : args.Contains("-havenOvernightVisitOnly") ? "Controlled travel placement; actual group entry, shared overnight and saved repeat/partial ownership contracts; no ocean-trip proof."
                                        : "Actual HUD selection API and scene reload; controlled fixture positions; no end-to-end island or overnight proof.";
                if (args.Contains("-havenPoweredFlightOnly"))
                    shortRoute = "Controlled historical lessons and initial airborne placement; real shipping-scene native player physics, invited Gale locomotion and animation drivers. No manual input, take-off, earned lesson or mobile performance proof.";
                if (args.Contains("-havenRelaxedCampFlowOnly"))
                    shortRoute = "Controlled travel positions/calendar; actual concurrent mixed-age entry, paid meal, dismissal/rejoin without repayment, automatic evening, owned dawn, physical departure and automatic grounded homecoming. No continuous ocean-trip or manual-input proof.";
                if (args.Contains("-havenCampDismissRejoinOnly"))
                    shortRoute = "Controlled island placement; actual mixed-age camp entry, individual dismissal, owned physical exit and nearby HUD rejoin. No continuous ocean crossing, complete overnight or original session trigger proof.";
                if (args.Contains("-havenCommunityActivityReceipts"))
                    shortRoute += " Prior day-38 camp memory and day-39 Haven meal/choice are explicitly controlled historical setup; only the subsequent island tradition occurrences are earned in this run.";
                // The result is one line: "PASS: ", then each Require message in the order it
                // passed, joined with "; ", then the caveat.
                File.WriteAllText(Path.Combine(output, "Result.txt"), "PASS: " + string.Join("; ", checks) + ". " + shortRoute + "\n");
            }
            // The exit code is 1 after a caught failure and 0 otherwise, so a calling process can
            // tell them apart without reading the files.
            Application.Quit(failed ? 1 : 0);
        }

        /// <summary>
        /// Throws before recording, so checks holds only conditions that passed. Start catches the
        /// throw, which ends the run as a failure.
        /// </summary>
        void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
            checks.Add(message);
            Debug.Log("HAVEN_JOURNEY_PARTY_REVIEW PASS " + message);
        }

        /// <summary>
        /// Places an actor instantly for fixtures. The transform and the Rigidbody position are
        /// both set, so neither one pulls the other back.
        /// </summary>
        static void Move(Transform actor, Vector3 position)
        {
            actor.position = position;
            var body = actor.GetComponent<Rigidbody>();
            if (body)
            {
                // Turning interpolation off keeps the body from being drawn part-way between its
                // old and new positions.
                body.interpolation = RigidbodyInterpolation.None;
                body.position = position;
                // Velocity is cleared only on dynamic bodies, so the actor does not carry momentum
                // into the new position. Kinematic bodies are moved by script and are left alone.
                if (!body.isKinematic) body.linearVelocity = Vector3.zero;
            }
            // SyncTransforms pushes the new transform into the physics scene, so raycasts and
            // overlaps right after the move see it there.
            Physics.SyncTransforms();
        }

        IEnumerator Capture(string name)
        {
            // The 0.7 second wait is in real time, so it holds even when Time.timeScale is
            // changed. WaitForEndOfFrame makes the capture happen after the frame has rendered.
            yield return new WaitForSecondsRealtime(0.7f);
            yield return new WaitForEndOfFrame();
            var texture = UnityEngine.ScreenCapture.CaptureScreenshotAsTexture();
            // The captured texture is destroyed in finally, so it is freed even when encoding or
            // writing the PNG throws.
            try { File.WriteAllBytes(Path.Combine(output, name + ".png"), texture.EncodeToPNG()); }
            finally { UnityEngine.Object.Destroy(texture); }
            yield return null;
        }

        IEnumerator Run()
        {
            // Loads the scene again after Bootstrap's save writes, then waits two real seconds
            // before the checks begin.
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(2f);
            Time.timeScale = 1f;
            // Every social activity controller found in the scene gets the same automation
            // settings before any check runs.
            foreach (var ai in UnityEngine.Object.FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None))
                ai.ConfigureAutomation(false, 30f, .4f, 12f, 10f);
            var party = HavenJourneyPartyController.Active;
            // This check runs for every route: the active party controller has to exist, own the
            // current save, and have no active story.
            Require(party && party.OwnsCurrentSave && !HavenJourneyPartyController.HasActiveStory(), "older completed save has a canonical leisure party owner");
            // From here, each switch runs its own verification and then ends Run with yield break.
            // The first match wins. For example, -havenCampComfortOnly runs the comfort check and
            // then the overnight visit, and nothing after it.
            if (System.Environment.GetCommandLineArgs().Contains("-havenPoweredFlightOnly"))
            {
                yield return VerifyPoweredFlight();
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains("-havenDawnBreakfastOnly"))
            {
                yield return VerifyDawnBreakfast();
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains("-havenSavedPartyBusyOnly"))
            {
                yield return VerifySavedBusyParty();
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains("-havenPondLayersOnly"))
            {
                yield return InspectPondLayers();
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains("-havenSouthernPondsOnly"))
            {
                yield return VerifySouthernPonds();
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains("-havenShelterCameraOnly"))
            {
                yield return VerifyShelterCameras(null);
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains("-havenShelterCameraEdgesOnly"))
            {
                yield return VerifyShelterCameras(new[] { "Haven Rain Pavilion", "Moon and Wave Tipi", "Whispering Timber Cabin", "Pinewatch Communal Camp" });
                yield return VerifyShelterCameraEdges();
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains("-havenCommunalCampCameraOnly"))
            {
                yield return VerifyShelterCameras(new[] { "Pinewatch Communal Camp" });
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains("-havenCommunalCampEnvelopeOnly"))
            {
                yield return VerifyCommunalCampEnvelope();
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains("-havenCampConstructionOnly"))
            {
                yield return VerifyCampConstruction();
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains("-havenAwayRestServiceOnly"))
            {
                yield return VerifyAwayRestService();
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains("-havenCampComfortOnly"))
            {
                yield return VerifyCampComfort();
                yield return VerifyOvernightVisit();
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains("-havenOvernightVisitOnly"))
            {
                yield return VerifyOvernightVisit();
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains("-havenStrandedReinviteOnly"))
            {
                yield return VerifyStrandedReinvite();
                yield break;
            }
            var residents = UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None);
            // Single throws unless exactly one resident has each display name, which turns a
            // missing or duplicated friend into a recorded failure.
            var gale = residents.Single(r => r.Identity.DisplayName == "Gale");
            var rosie = residents.Single(r => r.Identity.DisplayName == "Rosie");
            var tide = residents.Single(r => r.Identity.DisplayName == "Tide");
            var fern = residents.Single(r => r.Identity.DisplayName == "Fern");
            if (System.Environment.GetCommandLineArgs().Contains("-havenJourneyNaturalReturnOnly"))
            {
                // The natural-return route invites only Gale and Tide through the HUD.
                Require(gale.TrySelectFromHud() && tide.TrySelectFromHud(), "natural-return diagnosis invites its teacher through the HUD API");
                yield return CaptureCompanionPanel();
                yield return VerifyNaturalShoreWater();
                yield break;
            }
            // The default path invites three friends and requires all three to be in the resident
            // following state. The fishing, pavilion, crossing, camp and formation routes branch
            // off from this point.
            Require(gale.TrySelectFromHud() && rosie.TrySelectFromHud() && tide.TrySelectFromHud(), "existing HUD selection invites three distinct companions");
            Require(new[] { gale, rosie, tide }.All(r => r.State == DragonetteRecoveryState.ResidentFollowing), "new invitations retain all three resident followers");
            if (System.Environment.GetCommandLineArgs().Contains("-havenFishingMealPartyOnly"))
            {
                yield return VerifyFishingMealParty(residents, party);
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains("-havenPavilionGatheringOnly"))
            {
                yield return VerifyPavilionGathering();
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains("-havenJourneyCrossingOnly"))
            {
                yield return VerifyCulvertCrossing(gale, rosie, tide);
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains("-havenJourneyCampOnly"))
            {
                yield return VerifyAuthoredCamp();
                yield break;
            }
            if (System.Environment.GetCommandLineArgs().Contains("-havenJourneyFormationOnly"))
            {
                yield return VerifyFormationMovement();
                yield break;
            }
            // With three companions the party is full. Selecting Fern has to fail and leave the
            // count at 3, not dismiss anyone.
            Require(!fern.TrySelectFromHud() && party.State.Companions.Count == 3, "fourth invitation is rejected without dismissing another friend");
            Require(party.InvitationLabel(fern) == "Party full" && party.InvitationLabel(rosie) == "Send home", "HUD labels explain capacity and individual dismissal");
            Require(!party.CanSwimToIsland(out string unavailable) && !string.IsNullOrWhiteSpace(unavailable) && !rosie.GetComponent<FollowMyLeader>().allowSwimming,
                "route check explains an unavailable swimming journey without granting a companion ability");
            // Selecting Rosie a second time sends her home, while Gale and Tide keep following.
            Require(rosie.TrySelectFromHud() && !party.State.Contains(HavenFriend.Rosie) && gale.State == DragonetteRecoveryState.ResidentFollowing && tide.State == DragonetteRecoveryState.ResidentFollowing,
                "individual dismissal leaves the other two following");
            // Reads the saved party state back. It has to list Gale and then Tide, in that order,
            // after Rosie was removed from the middle.
            Require(HavenJourneyPartyState.TryRead(DradeRaSave.LoadHavenJourneyPartyState(), out var restored) && restored.Companions.SequenceEqual(new[] { HavenFriend.Gale, HavenFriend.Tide }),
                "actual invitation transaction saves the remaining ordered roster");
            yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall");
            yield return new WaitForSecondsRealtime(2f);
            // party and residents are fetched again after the reload, because the earlier
            // references came from the scene that was just replaced.
            party = HavenJourneyPartyController.Active;
            residents = UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None);
            Require(party.State.Companions.SequenceEqual(new[] { HavenFriend.Gale, HavenFriend.Tide }) && residents.Where(r => r.Identity.DisplayName == "Gale" || r.Identity.DisplayName == "Tide").All(r => r.State == DragonetteRecoveryState.ResidentFollowing),
                "scene reload restores saved invitations through the resident follow state");
            // The screenshot is taken after the restored roster check has passed. The swimming
            // lesson and shore water checks then run against the reloaded scene.
            yield return Capture("party-reloaded");
            yield return VerifyControlledSwimmingLesson();
            yield return VerifyNaturalShoreWater();
        }
    }
}
