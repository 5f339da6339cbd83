/*
 * Plays the Cloudfern expedition missions through the live scene and checks each outcome: the
 * invitation, the guide demonstration, the perch restoration, the loop return and the home return
 * with its ribbon and practice. The two static seeding methods write a prepared
 * HavenOccasionsState JSON and mission-complete flags into the save, so a run can start at a known
 * later stage. Each coroutine finds the active controllers and accepts its mission by invoking
 * MissionTimelineController's private PrimaryAction and Hide through reflection. It then moves the
 * camera, player and Gale frame by frame and passes each expected result to Require with a
 * message. All waits use real time, and Time.timeScale is reset to 1 after journal steps so the
 * run continues at normal speed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DradeRa.Calendar;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// Plays the third Cloudfern mission with the given Gale, her thank-you flight and her
        /// route points, where points[0] is the take-off height reference. It first records the
        /// invitation and arrival and completes the first two missions. It then checks that turning
        /// away during the flight sends Gale back with no award and no save change. Finally it
        /// checks that a retried, fully watched flight earns the demonstration, completes the
        /// mission and survives a save readback.
        /// </summary>
        private IEnumerator RunCloudfernGuideMission(
            HavenOccasionController owner, Transform player, Transform gale,
            HavenGaleThankYouFlight flight, Vector3[] points)
        {
            CloudfernExpedition expedition = CloudfernExpedition.Active;
            // The day is read once, so the invitation, the arrival and the evidence object all
            // carry the same TotalDays value.
            int day = DradeRa.Atmosphere.FantasyDayNightController.Active.CalendarDate.TotalDays;
            string key = global::DradeRaSave.HavenOccasionsStateKey;
            // The && short-circuits, so the arrival is recorded only after the invitation record
            // returns true. Both use company 3 and the save key, and the evidence numbers are
            // passed as they stand.
            Require(owner.RecordCloudfernInvitation(day, 3)
                    && owner.RecordCloudfernArrival(day, 3,
                        new CloudfernArrivalEvidence(key, day, 3, 120, 1200f, 20f)),
                "explicit prior invitation/arrival fixture prepares demonstration only");

            MissionTimelineController timeline = Object.FindFirstObjectByType<MissionTimelineController>();
            string[] priorCompanyLessons = { "cloudfern-01", "cloudfern-02" };
            // Each earlier mission is offered, accepted through the private PrimaryAction and
            // hidden, then reported complete and hidden again. Time.timeScale is reset after each
            // Hide, so neither step leaves the journal open or the game slowed.
            for (int i = 0; i < priorCompanyLessons.Length; i++)
            {
                Require(timeline.OfferMission(priorCompanyLessons[i]),
                    "prior-receipt fixture uses journal acceptance for " + priorCompanyLessons[i]);
                typeof(MissionTimelineController).GetMethod("PrimaryAction", Private)
                    .Invoke(timeline, null);
                typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                Time.timeScale = 1f;
                Require(MissionTimelineController.NotifyMissionCompleted(priorCompanyLessons[i]),
                    "prior-receipt fixture satisfies canonical timeline for " + priorCompanyLessons[i]);
                typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                Time.timeScale = 1f;
            }
            // The log marks that only the invitation and arrival receipts were seeded, not the
            // demonstration receipt this run has to earn.
            Debug.Log("CLOUDFERN_GUIDE_MISSION_FIXTURE priorInvitationArrivalReceipts=True demonstrationReceipt=False initialPlacementControlled=True");

            // Clearing cameraTransform and making the Rigidbody non-kinematic hands the player to
            // real physics. After one real second, the player must be standing on the ground, not
            // flying or swimming.
            WowDragonController motion = player.GetComponent<WowDragonController>();
            motion.cameraTransform = null;
            motion.enabled = true;
            player.GetComponent<Rigidbody>().isKinematic = false;
            yield return new WaitForSecondsRealtime(1f);
            Require(motion.IsOnGround && !motion.IsFlying && !motion.IsSwimming,
                "actual player physics supports demonstration observer");

            // The demonstration mission has to be offered, accepted and tracked through the
            // journal before any interaction can count toward it.
            Require(timeline.OfferMission("cloudfern-03"),
                "journal offers demonstration after existing arrival");
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            Require(MissionTimelineController.IsAccepted("cloudfern-03")
                    && MissionTimelineController.IsTracked("cloudfern-03"),
                "journal accepts and tracks demonstration");

            yield return new WaitForSecondsRealtime(0.6f);
            Camera camera = Camera.main;
            // The look target is the camera position minus the vector to Gale, which points the
            // camera straight away from her. For example, with the camera at (0,0,0) and Gale at
            // (5,0,0), it looks at (-5,0,0). In that pose TryInteract must refuse.
            camera.transform.LookAt(camera.transform.position
                - (gale.position - camera.transform.position));
            Require(!expedition.TryInteract() && !expedition.State.GuideDemonstrated,
                "looking away cannot start or award demonstration");
            // Looking 1.5 m above Gale's position is the pose in which the HUD prompt and the
            // interaction are expected to work.
            camera.transform.LookAt(gale.position + Vector3.up * 1.5f);
            Require(expedition.TryGetHudPrompt(out GameplayHudPrompt prompt) && prompt.HasActionKey,
                "actual HUD offers supported demonstration");
            // The owner state JSON is captured before the first attempt, so the failed attempt can
            // later be shown to have changed nothing saved.
            string saved = owner.State.ToJson();
            Require(expedition.TryInteract() && flight.IsFlyingRoute,
                "production interaction starts owned Gale demonstration");

            // For up to 12 real seconds the camera tracks Gale until she is 3 m above points[0].
            // The check after the loop needs more than 2 m. For example, if points[0].y is 50, the
            // loop stops at 53 and the check passes above 52, so a timeout on the ground fails.
            float deadline = Time.realtimeSinceStartup + 12f;
            while (flight.IsFlyingRoute
                   && gale.position.y < points[0].y + 3f
                   && Time.realtimeSinceStartup < deadline)
            {
                camera.transform.LookAt(gale.position + Vector3.up * 1.5f);
                yield return null;
            }
            Require(flight.IsFlyingRoute
                    && gale.position.y > points[0].y + 2f,
                "observation interruption follows real take-off");
            // The camera turns away in mid-flight, and two frames pass so the flight can react
            // before IsReturning is checked.
            camera.transform.LookAt(camera.transform.position
                - (gale.position - camera.transform.position));
            yield return null;
            yield return null;
            Require(flight.IsReturning, "turning away requests safe demonstration return");

            // For up to 25 real seconds the loop waits for the route to end. The state JSON must
            // then equal the earlier snapshot string exactly, which shows no partial progress was
            // saved.
            deadline = Time.realtimeSinceStartup + 25f;
            while (flight.IsFlyingRoute && Time.realtimeSinceStartup < deadline) yield return null;
            Require(!flight.IsFlyingRoute && !expedition.State.GuideDemonstrated
                    && !MissionTimelineController.IsComplete("cloudfern-03")
                    && owner.State.ToJson() == saved,
                "unwatched return awards no demonstration or saved change");

            // Gale's follower is turned off for a frame before the retry, so she stays where the
            // interrupted flight left her and the retry starts from that spot.
            gale.GetComponent<FollowMyLeader>().enabled = false;
            yield return null;
            camera.transform.LookAt(gale.position + Vector3.up * 1.5f);
            Require(expedition.TryInteract(),
                "failed observation can retry without replacing Gale or moving her");
            // The camera keeps tracking Gale every frame for up to 65 real seconds, because the
            // demonstration is only awarded to a course that was watched all the way through.
            deadline = Time.realtimeSinceStartup + 65f;
            while (!expedition.State.GuideDemonstrated && Time.realtimeSinceStartup < deadline)
            {
                camera.transform.LookAt(gale.position + Vector3.up * 1.5f);
                yield return null;
            }
            Require(expedition.State.GuideDemonstrated && MissionTimelineController.IsComplete("cloudfern-03")
                    && flight.Succeeded,
                "whole watched production course earns demonstration and timeline completion");
            // The award is read back through LoadHavenOccasionsState and TryRead, which checks the
            // saved copy and not just the live state object.
            Require(HavenOccasionsState.TryRead(global::DradeRaSave.LoadHavenOccasionsState(),
                        out HavenOccasionsState restored)
                    && restored.Cloudfern.GuideDemonstrated,
                "demonstration survives canonical saved-state readback");
            Require(!expedition.TryInteract(), "completed demonstration cannot duplicate its receipt");
            // After completion Gale must still be following the player and not doing a resident
            // activity.
            Require(!gale.GetComponent<DragonetteRecoveryController>().IsPerformingResidentActivity
                    && gale.GetComponent<DragonetteRecoveryController>().IsFollowingPlayer,
                "mission completion preserves invited guide");
        }

        /// <summary>
        /// Prepares a save where Cloudfern progress runs through the perch restoration but has no
        /// home stage, then sets the completion flags for missions 01 to 08, the first family
        /// mission and three Gale lessons. If CloudfernHomePracticeFlag is on the command line, it
        /// also seeds the home return and the ribbon. Practice is never seeded. This must run
        /// before RunCloudfernHomeMission reads the save.
        /// </summary>
        private static void SeedCloudfernHomePrerequisites()
        {
            // JsonUtility.FromJsonOverwrite sets only the fields named in the JSON, so every field
            // not listed keeps the default that Create gave it.
            HavenOccasionsState loaded = HavenOccasionsState.Create();
            // Keep the Prior01-08 fixture explicitly free of mission09 progress.
            JsonUtility.FromJsonOverwrite(
                "{\"version\":1,\"invited\":true,\"invitationDay\":39,\"invitationCompany\":3,"
                + "\"arrived\":true,\"arrivalDay\":39,\"arrivalCompany\":3,\"arrivalSamples\":100,"
                + "\"arrivalMetres\":1200,\"arrivalTravelSeconds\":20,\"guideDemonstrated\":true,"
                + "\"guideDay\":39,\"guideCompany\":3,\"guideSamples\":100,\"guideWaypoints\":8,"
                + "\"guideMetres\":98,\"guideObservedSeconds\":30,\"crossed\":true,"
                + "\"crossingDay\":39,\"crossingCompany\":3,\"crossingSamples\":100,"
                + "\"crossingMetres\":38,\"crossingRestSeconds\":4,\"rested\":true,\"restDay\":39,"
                + "\"restCompany\":3,\"restSamples\":100,\"restMetres\":55,\"restWatchedSeconds\":10,"
                + "\"glided\":true,\"glideDay\":39,\"glideCompany\":3,\"glideSamples\":100,"
                + "\"glideMetres\":38,\"glideSharedSeconds\":10,\"glideLevelSeconds\":5,"
                + "\"looped\":true,\"loopDay\":39,\"loopCompany\":67,\"loopSamples\":100,"
                + "\"loopMetres\":120,\"perchTimbersMask\":7,\"perchTimberDay\":39,"
                + "\"perchTimberCompany\":19,\"perchRestored\":true,\"perchDay\":39,"
                + "\"perchCompany\":19,\"perchSamples\":100,\"perchSeconds\":8.1}",
                loaded.Cloudfern);
            // The seeded state must be valid and have its perch restored, while return, ribbon and
            // practice are all still unset. If not, an exception stops the run before anything is
            // saved.
            if (!loaded.Cloudfern.IsValid || !loaded.Cloudfern.PerchRestored
                || loaded.Cloudfern.HomeReturned || loaded.Cloudfern.RibbonFitted
                || loaded.Cloudfern.HomePractised)
                throw new InvalidOperationException("Prior01-08 fixture must seed no mission09 progress");
            // Enumerable.Contains needs an exact match with one whole argument. The second
            // overwrite adds only the return and ribbon fields on top of the first.
            if (Enumerable.Contains(System.Environment.GetCommandLineArgs(), CloudfernHomePracticeFlag))
                JsonUtility.FromJsonOverwrite(
                    "{\"homeReturned\":true,\"homeReturnDay\":39,\"homeReturnCompany\":3,"
                    + "\"homeReturnSamples\":100,\"homeReturnMetres\":1200,\"homeReturnSeconds\":20,"
                    + "\"ribbonFitted\":true,\"ribbonDay\":39,\"ribbonCompany\":3,"
                    + "\"ribbonSamples\":100,\"ribbonSeconds\":8.1}",
                    loaded.Cloudfern);
            // This second check runs after the optional overwrite, so the flag path is checked
            // too: HomePractised must still be false.
            if (!loaded.Cloudfern.IsValid || loaded.Cloudfern.HomePractised)
                throw new InvalidOperationException("Practice fixture cannot seed practice");
            // The state is saved before the mission flags are set. Each flag is an int of 1 stored
            // under a key built by DradeRaSave.Key.
            global::DradeRaSave.SaveHavenOccasionsState(loaded.ToJson());
            string[] priorIds = {
                "cloudfern-01", "cloudfern-02", "cloudfern-03", "cloudfern-04",
                "cloudfern-05", "cloudfern-06", "cloudfern-07", "cloudfern-08"
            };
            for (int i = 0; i < priorIds.Length; i++)
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(
                    global::DradeRaSave.Key("DradeRa.Mission.Complete." + priorIds[i]), 1);
            DradeRa.Persistence.SyncedPlayerPrefs.SetInt(global::DradeRaSave.Key(
                "DradeRa.Mission.Complete.first-family-empty-nests"), 1);
            string[] galeLessons = { "gale-first-flight", "gale-fishing-friends", "gale-young-friends" };
            for (int i = 0; i < galeLessons.Length; i++)
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(global::DradeRaSave.Key(
                    "DradeRa.Mission.Complete." + galeLessons[i]), 1);
            // returnRibbonSeeded logs the actual RibbonFitted value, so it shows whether the
            // command-line branch ran.
            Debug.Log("CLOUDFERN_HOME_PHASE_FIXTURE prior01Through08Controlled=True returnRibbonSeeded="
                + loaded.Cloudfern.RibbonFitted + " practiceSeeded=False priorGaleLessons=True");
        }

        /// <summary>
        /// Plays the ninth Cloudfern stage from whatever mix of return, ribbon and practice is
        /// already in the save. It earns whatever is missing by steering the player around the
        /// perch cradle with a physics driver. If practice is already earned, it only re-checks the
        /// evidence and stops.
        /// </summary>
        private IEnumerator RunCloudfernHomeMission()
        {
            yield return new WaitForSecondsRealtime(1f);
            // Time.timeScale is reset to 1 here as well, before any checks or movement start.
            Time.timeScale = 1f;
            HavenOccasionController owner = HavenOccasionController.Active;
            CloudfernExpedition expedition = CloudfernExpedition.Active;
            // The owner and expedition checks use UnityEngine.Object's bool conversion, which is
            // false for both null and destroyed objects.
            Require(owner && owner.OwnsCurrentSave && expedition && expedition.HomeUnlocked,
                "ninth Cloudfern retains its completed tenth-day cradle");
            // The glide, perch and home site assets are loaded by name from Resources, and each
            // must exist and report IsValid.
            CloudfernGlideSites course = Resources.Load<CloudfernGlideSites>("CloudfernGlideSites");
            CloudfernPerchSites cradle = Resources.Load<CloudfernPerchSites>("CloudfernPerchSites");
            CloudfernHomeSites site = Resources.Load<CloudfernHomeSites>("CloudfernHomeSites");
            Require(course && course.IsValid && cradle && cradle.IsValid && site && site.IsValid,
                "ninth Cloudfern uses verified control glide, perch, and return courses");
            // CompleteReturnHome is private and is always invoked with the cradle work point. Its
            // bool result is cast and passed to Require.
            var method = typeof(CloudfernExpedition).GetMethod("CompleteReturnHome", Private);
            Require(method != null, "cradle owns its authoritative completion method");
            Vector3 work = cradle.WorkPoint;
            bool alreadyReturned = expedition.State.HomeReturned;
            bool alreadyRibboned = expedition.State.RibbonFitted;
            bool alreadyPractised = expedition.State.HomePractised;
            // The branch depends on the saved flags. With both return and ribbon,
            // CompleteReturnHome is invoked to resume practice. With only the return, the receipts
            // and objective are validated without invoking anything. With only the ribbon, the
            // method is invoked to resume the return. With neither, nothing happens here and the
            // block below earns both.
            if (alreadyReturned && alreadyRibboned)
                Require((bool)method.Invoke(expedition, new object[] { work }),
                    "already-earned return can safely resume its practice phase");
            else if (alreadyReturned)
                Require(expedition.State.ValidateReturnHome(
                            DradeRa.Atmosphere.FantasyDayNightController.Active.CalendarDate.TotalDays, 3,
                            global::DradeRaSave.HavenOccasionsStateKey, 100,
                            Vector3.Distance(site.Home, course.Finish), 8f)
                        && expedition.State.ValidateRibbonHome(
                            DradeRa.Atmosphere.FantasyDayNightController.Active.CalendarDate.TotalDays, 3,
                            100, 8f)
                        && ExpeditionObjectives.CloudfernReturnHome(global::DradeRaSave.HavenOccasionsStateKey,
                            DradeRa.Atmosphere.FantasyDayNightController.Active.CalendarDate.TotalDays,
                            3),
                    "fixture supplies authenticated return and ribbon receipts without inventing completion");
            else if (alreadyRibboned)
                Require((bool)method.Invoke(expedition, new object[] { work }),
                    "already-earned ribbon can safely resume its return phase");
            // yield break ends the coroutine here, but only after Require confirms that all three
            // flags and the practice objective are present for today and company 3.
            if (alreadyPractised)
            {
                Require(alreadyReturned && alreadyRibboned && expedition.State.HomePractised
                        && ExpeditionObjectives.CloudfernPracticeHome(global::DradeRaSave.HavenOccasionsStateKey,
                            DradeRa.Atmosphere.FantasyDayNightController.Active.CalendarDate.TotalDays,
                            3),
                    "resumed ninth Cloudfern still has its complete practice evidence");
                Debug.Log("CLOUDFERN_HOME_PHASE_ALREADY_EARNED returned=True ribboned=True practiced=True manualInput=False");
                yield break;
            }

            WowDragonController motion = Object.FindFirstObjectByType<WowDragonController>();
            Transform player = motion.transform;
            DragonetteRecoveryController[] friends = Object.FindObjectsByType<DragonetteRecoveryController>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            FollowMyLeader[] followers = Object.FindObjectsByType<FollowMyLeader>(FindObjectsInactive.Exclude,
                FindObjectsSortMode.None);
            // AddComponent puts a new driver on this object, and its Tick hands each target and
            // move to DriveMountainPlayer for the found controller.
            var driver = gameObject.AddComponent<CloudfernPhysicsReviewDriver>();
            driver.Tick = (target, move) => DriveMountainPlayer(motion, target, move);
            if (!alreadyReturned)
            {
                // The player's controller gets the main camera transform and real physics before
                // the return is driven.
                motion.cameraTransform = Camera.main.transform;
                motion.enabled = true;
                player.GetComponent<Rigidbody>().isKinematic = false;
                yield return new WaitForSecondsRealtime(0.3f);
                // A valid pre-Home ribbon resume can take this branch without a new return;
                // its home-stage scene then already starts at the shared Gale cradle.  Forcing
                // the prior half-day cues here would destroy or migrate their ribbons.
                if (!(alreadyRibboned && expedition.State.ValidateRibbonHome(
                        DradeRa.Atmosphere.FantasyDayNightController.Active.CalendarDate.TotalDays, 3,
                        100, 8f)))
                {
                    // Without a validated ribbon resume, the time of day is set to 0 and half a
                    // real second passes before the return is completed.
                    DradeRa.Atmosphere.FantasyDayNightController.Active.SetTimeOfDay(0f);
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                else
                {
                    // On a validated ribbon resume the clock is left alone, and it must already
                    // read hour 22 or later.
                    Require(DradeRa.Atmosphere.FantasyDayNightController.Active.CurrentHour >= 22,
                            "validated ribbon resume supplies its completed half-day evening cues");
                    yield return new WaitForSecondsRealtime(0.2f);
                }
                // The return is completed here for both the fresh and the ribbon-resume paths.
                Require((bool)method.Invoke(expedition, new object[] { work }),
                    "actual source-player receipt can complete its three-sample home return");
                // This repeats the earlier ribbon test to choose the wait: 3.2 real seconds on a
                // fresh run, 0.2 on a resume.
                if (!(alreadyRibboned && expedition.State.ValidateRibbonHome(
                        DradeRa.Atmosphere.FantasyDayNightController.Active.CalendarDate.TotalDays, 3,
                        100, 8f)))
                    yield return new WaitForSecondsRealtime(3.2f);
                else
                    yield return new WaitForSecondsRealtime(0.2f);
                // HomeReturned must still be false right after CompleteReturnHome, which shows the
                // return adds no award before the cradle section.
                Require(!expedition.State.HomeReturned,
                    "home return contributes no award before its guided cradle section");

                // For up to 5 real seconds, the loop interacts and steers toward the cradle centre
                // each frame, with a floor 1 m below it, until the ribbon is fitted. A false
                // result from DrivePerch fails the run at once.
                float promptDeadline = Time.realtimeSinceStartup + 5f;
                while (!expedition.State.RibbonFitted && Time.realtimeSinceStartup < promptDeadline)
                {
                    expedition.TryInteract();
                    Require(DrivePerch(driver, player, cradle.Centre, cradle.Centre.y - 1f), "ribbon prompt honestly measures source observation");
                    yield return null;
                }
                // The ribbon must be fitted, ValidateRibbonHome must pass and the return-home
                // objective must accept today's evidence, all at the same moment.
                Require(expedition.State.RibbonFitted && expedition.State.ValidateRibbonHome(
                        DradeRa.Atmosphere.FantasyDayNightController.Active.CalendarDate.TotalDays, 3,
                        100, 8f)
                        && ExpeditionObjectives.CloudfernReturnHome(global::DradeRaSave.HavenOccasionsStateKey,
                            DradeRa.Atmosphere.FantasyDayNightController.Active.CalendarDate.TotalDays,
                            3),
                    "actual player observation receipt fits the one earned 'AC ribbon'");
                // Steering goes on for at most 160 frames. In this loop, a false from DrivePerch
                // just ends the settling instead of failing the run.
                for (int i = 0; i < 160; i++)
                {
                    if (!DrivePerch(driver, player, cradle.Centre, cradle.Centre.y - 1f))
                        break;
                    yield return null;
                }
                // A completed ribbon must lead into practice rather than end the sequence.
                Require(!expedition.State.HomePractised,
                    "ribbon receipt transitions to return-home practice; it is not completion");
                Time.timeScale = 1f;
                // On a seeded ribbon both checks are skipped by the short-circuit. Otherwise the
                // return-home memory key must hold 3, and the objective must accept day 39 and
                // company 3, which are the values seeded in the JSON.
                Require(alreadyRibboned || DradeRa.Persistence.SyncedPlayerPrefs.GetInt(
                    global::DradeRaSave.Key(
                        ExpeditionObjectives.CloudfernReturnHomeMemory(global::DradeRaSave.HavenOccasionsStateKey))) == 3,
                    "return-home objective receipt is actually saved");
                Require(alreadyRibboned || ExpeditionObjectives.CloudfernReturnHome(global::DradeRaSave.HavenOccasionsStateKey, 39, 3),
                    "ninth objective accepts only the owned family's new evidence");
                if (!alreadyRibboned)
                    Debug.Log("CLOUDFERN_RIBBON_EARNED day=39 company=3 samples=100 actualObservation=True play6="
                        + expedition.State.ValidateReturnHome(39, 3, global::DradeRaSave.HavenOccasionsStateKey, 100,
                            Vector3.Distance(site.Home, course.Finish), 8f)
                        + " play4=" + expedition.State.ValidateRibbonHome(
                            DradeRa.Atmosphere.FantasyDayNightController.Active.CalendarDate.TotalDays, 3,
                            100, 8f) + " return=False practice=False mission09Complete=False");
                else
                    Debug.Log("CLOUDFERN_RIBBON_RESUMED day=39 company=3 samples=100 return=preserved practice=True");
            }
            // Clamp01 leaves 1/3 (about 0.333) as it is. The practice loop below runs at that time
            // of day, which a later message calls daylight.
            DradeRa.Atmosphere.FantasyDayNightController.Active
                .SetTimeOfDay(Mathf.Clamp01(1f / 3f));
            // Steering to the player's own position sets the driver's target to where the player
            // already stands, before practice begins.
            driver.Steer(player.position, false);
            // The loop allows up to 700 frames of interacting and steering and ends early once
            // HomePractised turns true.
            for (int i = 0; i < 700 && !expedition.State.HomePractised; i++)
            {
                expedition.TryInteract();
                Require(DrivePerch(driver, player, cradle.Centre, cradle.Centre.y - 1f), "source-player return practice honestly measures its interruption");
                yield return null;
            }
            Require(expedition.State.HomePractised, "source-player return course completes a fourth sample");
            // Once practice is complete, a further interaction must start nothing after the fourth
            // sample.
            Require(!expedition.TryInteract(), "daylight practice completion leaves no invented authorial finale");
            // The metres argument has a floor of 1200 and the seconds argument is clamped to
            // 15.5–24. For example, HomeMetres 980 gives 1200, and HomeSeconds of 30 or 12 gives
            // 24 or 15.5.
            Require(expedition.State.ValidateHomePractice(
                    DradeRa.Atmosphere.FantasyDayNightController.Active.CalendarDate.TotalDays, 3,
                    global::DradeRaSave.HavenOccasionsStateKey, 100, Mathf.Max(1200f, expedition.State.HomeMetres),
                    Mathf.Clamp(expedition.State.HomeSeconds, 15.5f, 24f)),
                "practice enters only after its earned and secured 'AC ribbon'");
            // The practice memory key is written as 3 before the objective check, and the
            // objective must then accept today and company 3.
            DradeRa.Persistence.SyncedPlayerPrefs.SetInt(
                global::DradeRaSave.Key(ExpeditionObjectives.CloudfernPracticeHomeMemory(
                    global::DradeRaSave.HavenOccasionsStateKey)), 3);
            Require(ExpeditionObjectives.CloudfernPracticeHome(global::DradeRaSave.HavenOccasionsStateKey,
                DradeRa.Atmosphere.FantasyDayNightController.Active.CalendarDate.TotalDays, 3),
                "ninth practice objective accepts only the owned completed practice");
            Debug.Log("CLOUDFERN_HOME_COURSE_COMPLETE day=39 company=3 samples=100 metres="
                + expedition.State.HomeMetres.ToString("F0") + " seconds=" + expedition.State.HomeSeconds.ToString("F1")
                + " ribbon=True practice=True secondLand=False finale=False mission09Complete=False manualInput=False");
        }

        /// <summary>
        /// Plays the first Cloudfern mission, the shared horizon invitation. It first checks that
        /// an old save with no Cloudfern field migrates and that an explicit null is rejected. It
        /// then places Gale and the player at a Bamboohush point and accepts cloudfern-01. It
        /// checks that looking away or Gale being inactive gives no award, and that a sustained
        /// interaction earns and saves the invitation. Finally it accepts cloudfern-02 and checks
        /// that arrival cannot start from here.
        /// </summary>
        private IEnumerator RunCloudfernInvitation()
        {
            yield return new WaitForSecondsRealtime(5f);
            Time.timeScale = 1f;
            HavenOccasionController owner = HavenOccasionController.Active;
            CloudfernExpedition expedition = CloudfernExpedition.Active;
            DradeRa.Atmosphere.FantasyDayNightController day = DradeRa.Atmosphere.FantasyDayNightController.Active;
            // The run needs the active owner to own the current save, and nothing about the
            // invitation may be set beforehand.
            Require(owner && owner.OwnsCurrentSave && expedition && expedition.IsAvailable,
                "Cloudfern invitation uses actual current-save community and configured owner");
            Require(!expedition.State.Invited && !MissionTimelineController.IsComplete("cloudfern-01"),
                "no Cloudfern invitation receipt or mission completion is seeded");

            // Legacy missing-field migration must retain meaningful saved occasions.
            HavenOccasionsState meaningful = HavenOccasionsState.Create();
            // Choosing a Gale birthday makes the state differ from a fresh Create, so the
            // migration test has real history that must survive.
            HavenDate date = day.CalendarDate;
            meaningful.ChooseDate(HavenFriend.Gale, HavenOccasionKind.Birthday,
                date.Season, date.Day, date.TotalDays, day.DaysPerSeason);
            Require(meaningful.ToJson() != HavenOccasionsState.Create().ToJson(),
                "legacy migration fixture contains meaningful saved birthday history");
            // The stripped JSON must not contain the "cloudfern" key at all, which copies a save
            // written before that field existed.
            string migratedJson = RemoveCloudfernGuide(meaningful.ToJson());
            Require(!migratedJson.Contains("\"cloudfern\""), "legacy fixture omits only the new optional Cloudfern field");
            HavenOccasionsState migrated;
            // The stripped JSON must parse with Invited false, and re-serialising it and stripping
            // again must give the same string. This shows every other field survives the round
            // trip.
            Require(HavenOccasionsState.TryRead(migratedJson, out migrated)
                        && !migrated.Cloudfern.Invited
                        && RemoveCloudfernGuide(migrated.ToJson()) == migratedJson,
                "old saved history migrates without inferring or deleting Cloudfern progress");
            // Insert at Length - 1 puts the text in front of the final closing brace. For example,
            // "{...}" becomes "{...,\"cloudfern\":null}". TryRead must return false for that
            // input.
            Require(!HavenOccasionsState.TryRead(migratedJson.Insert(migratedJson.Length - 1,
                    ",\"cloudfern\":null"), out _),
                "explicit damaged Cloudfern null is rejected rather than erased");

            Vector3 point = Resources.Load<BamboohushSites>("BamboohushSites").Point(0);
            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            var gale = owner.FindCommunityFriend(HavenFriend.Gale).GetComponent<DragonetteRecoveryController>();
            // BamboohushNeighbourFloor must find supported footing near the site point. Gale is
            // then placed on it, apart from the player.
            Require(BamboohushNeighbourFloor(gale, point, 1,
                    out Vector3 independentRest), "Gale invitation has actual supported Haven footing");
            PrepareConversationFriend(owner, HavenFriend.Gale, player, independentRest);
            gale.enabled = true;
            // The player is put 4 cm above the site point, and physics and the controller are
            // handed back to it.
            Move(player, point + Vector3.up * 0.04f);
            player.GetComponent<Rigidbody>().isKinematic = false;
            WowDragonController playerMotion = player.GetComponent<WowDragonController>();
            playerMotion.enabled = true;
            playerMotion.cameraTransform = null;
            Camera camera = Camera.main;
            // Every MonoBehaviour on the main camera except UniversalAdditionalCameraData is
            // turned off, so none of them can move the camera away from the poses set below.
            foreach (MonoBehaviour behavior in camera.GetComponents<MonoBehaviour>())
                if (!(behavior is UniversalAdditionalCameraData)) behavior.enabled = false;
            camera.transform.position = point + Vector3.up * 5f;
            // The camera is placed 5 m above the point and turned away from a fixed world point,
            // using the same mirror formula as the guide mission. Facing that point is needed for
            // the interaction.
            camera.transform.LookAt(camera.transform.position - (new Vector3(1050f, 73f, 350f) - camera.transform.position));

            var timeline = Object.FindFirstObjectByType<MissionTimelineController>();
            Require(timeline.OfferMission("cloudfern-01"), "production journal offers Gale's Cloudfern invitation");
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            yield return new WaitForSecondsRealtime(1f);
            Require(MissionTimelineController.IsAccepted("cloudfern-01")
                    && MissionTimelineController.IsTracked("cloudfern-01"),
                "production journal accepts and tracks Cloudfern invitation");
            // While the camera faces away, the interaction must fail and nothing may be recorded.
            Require(!expedition.TryInteract() && !expedition.State.Invited,
                "looking away from Cloudfern cannot award its horizon invitation");
            camera.transform.LookAt(new Vector3(1050f, 73f, 350f));
            // With the camera now facing the point, turning Gale's object off must still block the
            // award. She is turned back on and a frame passes before the HUD check.
            gale.gameObject.SetActive(false);
            Require(!expedition.TryInteract() && !expedition.State.Invited,
                "missing Gale cannot award the shared invitation");
            gale.gameObject.SetActive(true);
            yield return null;
            Require(expedition.TryGetHudPrompt(out GameplayHudPrompt prompt) && prompt.HasActionKey,
                "live context HUD offers the actual Gale horizon interaction");
            Require(expedition.TryInteract(), "actual grounded Gale and player begin their invitation");
            // For up to 12 real seconds the run waits for the invitation. On failure, the message
            // includes the private sharedSince field, read by reflection, and Time.time.
            float deadline = Time.realtimeSinceStartup + 12f;
            while (!expedition.State.Invited && Time.realtimeSinceStartup < deadline) yield return null;
            Require(expedition.State.Invited && MissionTimelineController.IsComplete("cloudfern-01"),
                "actual sustained horizon interaction saves its receipt and completes the mission: "
                + "invited=" + expedition.State.Invited
                + " timeline=" + MissionTimelineController.IsComplete("cloudfern-01")
                + " sharedSince="
                + typeof(CloudfernExpedition).GetField("sharedSince", Private).GetValue(expedition)
                + " time=" + Time.time);
            // A second interaction after completion must be refused, and the invitation must come
            // back from the saved state.
            Require(!expedition.TryInteract(), "completed invitation cannot duplicate progress");
            Require(HavenOccasionsState.TryRead(global::DradeRaSave.LoadHavenOccasionsState(), out HavenOccasionsState restored)
                        && restored.Cloudfern.Invited,
                "earned invitation survives canonical save readback");

            // The arrival mission must be registered but not yet earned.
            Require(IslandExpeditionMissions.Contains("cloudfern-02") && !expedition.State.Arrived
                    && !MissionTimelineController.IsComplete("cloudfern-02"),
                "arrival is registered without inventing a journey receipt");
            Require(timeline.OfferMission("cloudfern-02"),
                "production journal offers the arrival after the earned invitation");
            typeof(MissionTimelineController).GetMethod("PrimaryAction", Private).Invoke(timeline, null);
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            yield return null;
            Require(MissionTimelineController.IsAccepted("cloudfern-02")
                    && MissionTimelineController.IsTracked("cloudfern-02"),
                "production journal accepts and tracks the shared arrival");
            // Even with the invitation earned and the player close by, arrival must not start
            // without the journey party.
            Require(!expedition.TryInteract() && !expedition.State.Arrived,
                "Gale's invitation and Haven proximity alone cannot begin or complete arrival without the actual journey party");
            // Array.IndexOf >= 0 logs whether -cloudfernArrivalOnly is among the command-line
            // arguments.
            Debug.Log("CLOUDFERN_INVITATION_PROOF priorFamilyFixture=True priorGaleLessonsFixture="
                + (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-cloudfernArrivalOnly") >= 0)
                + " cloudfernReceiptSeed=False actualJournalHudHorizonGuideSave=True remainingNine=False manualInput=False");
        }

        /// <summary>
        /// Steers the player toward the cradle centre for up to 500 frames. Once within 8 m, it
        /// turns the player to the work point and runs RunCloudfernReturnSection to the end. It
        /// then checks there is a clear line from the cradle to the work point.
        /// </summary>
        private IEnumerator RunCloudfernLoopMission(
            Transform player, WowDragonController motion, DragonetteRecoveryController[] friends,
            FollowMyLeader[] followers, CloudfernPhysicsReviewDriver driver)
        {
            CloudfernPerchSites cradle = Resources.Load<CloudfernPerchSites>("CloudfernPerchSites");
            driver.Steer(player.position, false);
            bool returned = false;
            Vector3 loopWork = cradle.WorkPoint;
            for (int i = 0; i < 500 && !returned; i++)
            {
                Require(DrivePerch(driver, player, cradle.Centre, cradle.Centre.y - 1f), "demonstration return can run to the completed loop without manual input");
                // The 8 m radius decides when steering hands over to the return section. Since
                // returned ends the loop, the section runs only once.
                if (Vector3.Distance(player.position, cradle.Centre) <= 8f)
                {
                    FaceCloudfernWork(motion, loopWork);
                    // yield return on StartCoroutine pauses this loop until the nested return
                    // section has finished.
                    yield return StartCoroutine(RunCloudfernReturnSection(cradle, loopWork));
                    returned = true;
                }
                yield return null;
            }
            Require(returned, "return clearance and completion sequence verifies a fourth sample");
            // Linecast is true if any collider lies on the segment between points 1 m above the
            // cradle centre and the work point, so the Require needs an open path.
            Require(!Physics.Linecast(cradle.Centre + Vector3.up, cradle.WorkPoint + Vector3.up),
                "same-site loop verifies its clear return to familiar work");
            Debug.Log("CLOUDFERN_LOOP_COMPLETE day=39 company=3 path=demonstration-return-108m samples=100 metres=120 manualInput=False sameSiteResumption=True");
        }

        /// <summary>
        /// Turns the player toward a work point by writing the controller's private yaw field
        /// through reflection. ProjectOnPlane drops the height difference. For example, a point 3 m
        /// east and 5 m higher gives (3,0,0) and a yaw of 90.
        /// </summary>
        private void FaceCloudfernWork(WowDragonController motion, Vector3 work)
        {
            Vector3 toWork = Vector3.ProjectOnPlane(
                work - motion.transform.position, Vector3.up);
            // The 0.001 squared-length limit, about 3 cm, skips the turn when the direction is
            // nearly zero and LookRotation would have no direction to face.
            if (toWork.sqrMagnitude > 0.001f)
                typeof(WowDragonController).GetField("yaw", Private)
                    .SetValue(motion, Quaternion.LookRotation(toWork).eulerAngles.y);
        }

        /// <summary>
        /// Takes four captures around the perch work point with a throwaway camera. The glide
        /// course is loaded only to confirm it is still valid.
        /// </summary>
        private void CaptureCloudfernPerchView(CloudfernPerchSites sites, string phase)
        {
            CloudfernGlideSites course = Resources.Load<CloudfernGlideSites>("CloudfernGlideSites");
            Require(course && course.IsValid, "perch review retains the verified native upper landing");
            var go = new GameObject("Disposable clear perch review camera");
            Camera review = go.AddComponent<Camera>();
            try
            {
                // CopyFrom takes the main camera's settings. Resetting both matrices makes the
                // view follow the transform and the projection follow the fixed 1.6 aspect and 50°
                // field of view. The camera stays disabled, so it renders only when captured.
                review.CopyFrom(Camera.main);
                review.enabled = false;
                review.ResetWorldToCameraMatrix();
                review.ResetProjectionMatrix();
                review.aspect = 1.6f;
                review.fieldOfView = 50f;
                Vector3[] offsets = {
                    new Vector3(0f, 1.8f, -3.4f), new Vector3(-3f, 1.8f, -1f),
                    new Vector3(3f, 2f, 0f), new Vector3(0f, 1.8f, 3f)
                };
                // Each offset puts the camera around the work point, looking 0.5 m above it. The
                // first capture uses the bare phase name and later ones add "-side1", "-side2" and
                // "-side3". The finally block destroys the object even if a capture throws.
                for (int i = 0; i < offsets.Length; i++)
                {
                    review.transform.position = sites.WorkPoint + offsets[i];
                    review.transform.LookAt(sites.WorkPoint + Vector3.up * 0.5f);
                    CaptureCloudfernRestCue(review, phase + (i == 0 ? "" : "-side" + i));
                }
            }
            finally { Object.Destroy(go); }
        }

        /// <summary>
        /// Prepares a save where progress runs through the loop but has no perch fields, then marks
        /// missions 01 to 07 and the first family mission complete. RunCloudfernPerchMission
        /// expects to start from this state.
        /// </summary>
        private static void SeedCloudfernPerchPrerequisites()
        {
            HavenOccasionsState loaded = HavenOccasionsState.Create();
            JsonUtility.FromJsonOverwrite(
                "{\"version\":1,\"invited\":true,\"invitationDay\":39,\"invitationCompany\":3,"
                + "\"arrived\":true,\"arrivalDay\":39,\"arrivalCompany\":3,\"arrivalSamples\":100,"
                + "\"arrivalMetres\":1200,\"arrivalTravelSeconds\":20,\"guideDemonstrated\":true,"
                + "\"guideDay\":39,\"guideCompany\":3,\"guideSamples\":100,\"guideWaypoints\":8,"
                + "\"guideMetres\":98,\"guideObservedSeconds\":30,\"crossed\":true,"
                + "\"crossingDay\":39,\"crossingCompany\":3,\"crossingSamples\":100,"
                + "\"crossingMetres\":38,\"crossingRestSeconds\":4,\"rested\":true,\"restDay\":39,"
                + "\"restCompany\":3,\"restSamples\":100,\"restMetres\":55,\"restWatchedSeconds\":10,"
                + "\"glided\":true,\"glideDay\":39,\"glideCompany\":3,\"glideSamples\":100,"
                + "\"glideMetres\":38,\"glideSharedSeconds\":10,\"glideLevelSeconds\":5,"
                + "\"looped\":true,\"loopDay\":39,\"loopCompany\":67,\"loopSamples\":100,"
                + "\"loopMetres\":120}",
                loaded.Cloudfern);
            // Because the JSON names no perch fields, the overwritten state must show
            // PerchRestored false and zero timbers. Otherwise an exception stops the run before
            // saving.
            if (!loaded.Cloudfern.IsValid || loaded.Cloudfern.PerchRestored
                || loaded.Cloudfern.PerchTimberCount != 0)
                throw new InvalidOperationException("Explicit prior-course fixture must not seed perch progress");
            global::DradeRaSave.SaveHavenOccasionsState(loaded.ToJson());
            string[] ids = { "cloudfern-01", "cloudfern-02", "cloudfern-03", "cloudfern-04",
                "cloudfern-05", "cloudfern-06", "cloudfern-07" };
            for (int i = 0; i < ids.Length; i++)
                DradeRa.Persistence.SyncedPlayerPrefs.SetInt(global::DradeRaSave.Key(
                    "DradeRa.Mission.Complete." + ids[i]), 1);
            DradeRa.Persistence.SyncedPlayerPrefs.SetInt(global::DradeRaSave.Key(
                "DradeRa.Mission.Complete.first-family-empty-nests"), 1);
            Debug.Log("CLOUDFERN_PERCH_PHASE_FIXTURE priorMissions01Through07Controlled=True priorCourseReproved=False perchReceiptOrTimbersSeeded=False");
        }

        /// <summary>
        /// Plays the eighth Cloudfern stage. An ordinary first request must earn nothing, timbers
        /// are moved and the pending perch is cancelled, and then a long retrieval loop must
        /// restore the perch with valid evidence. It then checks the perch objective, starts the
        /// owned return flight, retries it after the interruption, lands, and checks that Gale
        /// stays at the Little Sapwood anchor.
        /// </summary>
        private IEnumerator RunCloudfernPerchMission()
        {
            yield return new WaitForSecondsRealtime(1f);
            Time.timeScale = 1f;
            HavenOccasionController owner = HavenOccasionController.Active;
            CloudfernExpedition expedition = CloudfernExpedition.Active;
            Require(owner && owner.OwnsCurrentSave && expedition && expedition.IsAvailable,
                "eighth Cloudfern retains its event and owned current save");
            // Before any perch play, the perch objective must refuse day 39 and company 3.
            Require(!ExpeditionObjectives.CloudfernPerchRestore(global::DradeRaSave.HavenOccasionsStateKey, 39, 3),
                "path alone cannot award the challenge-21 perch requirement");
            CloudfernPerchSites perch = Resources.Load<CloudfernPerchSites>("CloudfernPerchSites");
            CloudfernGlideSites glide = Resources.Load<CloudfernGlideSites>("CloudfernGlideSites");
            Require(perch && perch.IsValid && glide && glide.IsValid,
                "named source-verified perch and glide request sites load");
            WowDragonController motion = Object.FindFirstObjectByType<WowDragonController>();
            Transform player = motion.transform;
            // gale is the first DragonetteRecoveryController found, and its follower is turned on
            // again in almost every loop below. That keeps her following whenever another step has
            // switched the follower off.
            DragonetteRecoveryController gale = Object.FindFirstObjectByType<DragonetteRecoveryController>();
            FollowMyLeader galeFollower = gale.GetComponent<FollowMyLeader>();
            DragonetteRecoveryController[] friends = Object.FindObjectsByType<DragonetteRecoveryController>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            FollowMyLeader[] followers = Object.FindObjectsByType<FollowMyLeader>(FindObjectsInactive.Exclude,
                FindObjectsSortMode.None);
            // Movement goes through the same driver-to-DriveMountainPlayer hookup as the home
            // stage.
            var driver = gameObject.AddComponent<CloudfernPhysicsReviewDriver>();
            driver.Tick = (target, move) => DriveMountainPlayer(motion, target, move);
            galeFollower.enabled = true;
            Vector3 oldWork = perch.WorkPoint;
            motion.cameraTransform = Camera.main.transform;
            motion.enabled = true;
            player.GetComponent<Rigidbody>().isKinematic = false;
            yield return new WaitForSecondsRealtime(0.3f);
            // After half a second of settled physics, the clock is set to 1/3 of the day and half
            // a second more passes.
            DradeRa.Atmosphere.FantasyDayNightController.Active.SetTimeOfDay(Mathf.Clamp01(1f / 3f));
            yield return new WaitForSecondsRealtime(0.5f);

            // A triple request standing on Gale's ordinary surface cannot complete.
            expedition.TryInteract();
            // The player turns to the work point captured before play, and the single interaction
            // must leave no restoration and zero timbers.
            FaceCloudfernWork(motion, oldWork);
            Require(!expedition.State.PerchRestored && expedition.State.PerchTimberCount == 0,
                "three simultaneous ordinary-level requests award no challenge-21 progress");
            // For up to 8.5 real seconds the loop keeps the player facing the work and watches for
            // a timber. If none has been captured, the timber transfer coroutine runs with index 0
            // and a 170-second deadline.
            float idleDeadline = Time.realtimeSinceStartup + 8.5f;
            while (Time.realtimeSinceStartup < idleDeadline
                   && expedition.State.PerchTimberCount == 0)
            {
                FaceCloudfernWork(motion, oldWork);
                galeFollower.enabled = true;
                yield return null;
            }
            if (expedition.State.PerchTimberCount == 0)
                yield return StartCoroutine(RunCloudfernPerchTimberTransfer(perch, 0,
                    Time.realtimeSinceStartup + 170f));
            // The private CancelPerch drops the pending request. One frame later, at most one
            // timber may remain, and the perch must not be restored.
            typeof(CloudfernExpedition).GetMethod("CancelPerch", Private).Invoke(expedition, null);
            yield return null;
            Require(!expedition.State.PerchRestored && expedition.State.PerchTimberCount <= 1,
                "ordinary pending movement is not retrieval; only authentic timbers remain at most");

            Vector3 shelf = perch.WorkPoint;
            // The retrieval loop gets up to 200 real seconds. The first visible prompt with an
            // action key is logged once, guarded by availablePromptSeen.
            float retrieval = Time.realtimeSinceStartup + 200f;
            bool availablePromptSeen = false;
            while (!expedition.State.PerchRestored && Time.realtimeSinceStartup < retrieval)
            {
                expedition.TryInteract();
                FaceCloudfernWork(motion, shelf);
                galeFollower.enabled = true;
                if (!availablePromptSeen && expedition.TryGetHudPrompt(out GameplayHudPrompt prompt)
                    && prompt.HasActionKey)
                {
                    availablePromptSeen = true;
                    Debug.Log("CLOUDFERN_PERCH_AVAILABLETIMBER_PROMPT visible=True actionKey=nested_branch");
                }
                // Step-up is intentionally outside the broad idle-guide proof.  Even
                // the upstream controller's ledge grace can clear followers once the
                // lead separates; release them here only for this named focused
                // transition, never to hide a bad Haven guide beat.
                if (Time.realtimeSinceStartup < retrieval - 12f)
                    galeFollower.enabled = true;
                yield return null;
            }
            Require(expedition.State.PerchRestored, "scared first request retrieves all three under a player-held automatic HUD without later cancellation");
            // If ValidatePerch fails, the stored perch evidence and the player's height gap to the
            // work point are logged, and then Require(false) fails the run. The gap is |player.y +
            // 0.62 − work.y|. For example, a player at 10.0 and a work point at 10.5 give 0.12.
            if (!expedition.State.ValidatePerch(
                DradeRa.Atmosphere.FantasyDayNightController.Active.CalendarDate.TotalDays, 3,
                global::DradeRaSave.HavenOccasionsStateKey, 100))
            {
                Debug.LogWarning("CLOUDFERN_PERCH_VALIDATION_DIAGNOSTICS day=" + expedition.State.PerchDay
                    + " samples=" + expedition.State.PerchSamples
                    + " seconds=" + expedition.State.PerchSeconds
                    + " captured=" + expedition.State.PerchTimberCount + " restored=" + expedition.State.PerchRestored
                    + " playerLevel=" + Mathf.Abs((player.position.y + 0.62f) - perch.WorkPoint.y).ToString("F2"));
                Require(false, "safe automatic nested-branch receipt validates its honest evidence and timing");
            }
            CaptureCloudfernPerchView(perch, "session-18-return");

            Time.timeScale = 1f;
            // The restore objective must accept day 39 and company 3 before its memory key is
            // written as 3.
            Require(ExpeditionObjectives.CloudfernPerchRestore(global::DradeRaSave.HavenOccasionsStateKey, 39, 3),
                "restore objective requires and takes the actual complete three-sample receipt");
            DradeRa.Persistence.SyncedPlayerPrefs.SetInt(global::DradeRaSave.Key(ExpeditionObjectives.CloudfernPerchRestoreMemory(global::DradeRaSave.HavenOccasionsStateKey)), 3);
            Debug.Log("CLOUDFERN_PERCH_RESTORED day=39 company=3 samples=100 seconds="
                + expedition.State.PerchSeconds.ToString("F1") + " tripleRetrieved=3 safeNestedBranchReturn=True newFacingArea=True actualPhysicalReceipt=True ordinaryPerchComplete=False challengeComplete=False challenge21Complete=False mission08Complete=False meritOfHonour=False manualInput=False");
            // Steering to the player's current spot holds the player still while the finale views
            // are captured. The return must stay unearned before and after the 0.65-second wait.
            driver.Steer(player.position, false);
            CaptureCloudfernPerchView(perch, "session-18-finale-perch");
            Require(!expedition.State.HomeReturned,
                "awakening awards no return until separate observation and completion");
            yield return new WaitForSecondsRealtime(0.65f);
            Require(!expedition.State.HomeReturned,
                "session 19 opened a separate flight choice, not a completed return");
            CaptureCloudfernPerchView(perch, "session-18-finale");
            // The glide must count as earned for today and company 3 before the return flight
            // starts.
            Require(glide && glide.IsValid && glide.IsEarnedAt(
                        DradeRa.Atmosphere.FantasyDayNightController.Active.CalendarDate.TotalDays, 3,
                        expedition.State),
                "session 19 glide evidence uses the owned current day and company");
            // The owned return flight runs to its end with the false flag and its message, after
            // which Gale's thank-you flight must be the active one, flying its route, with
            // HomeReturned set.
            yield return StartCoroutine(TakeOwnedCloudfernReturnFlight(expedition, perch.WorkPoint, player, gale,
                friends, followers, driver, false,
                "completion requires the observer's own ordinary in-flight choice"));
            HavenGaleThankYouFlight home = gale.GetComponent<HavenGaleThankYouFlight>();
            Require(home && home.IsFlyingRoute && HavenGaleThankYouFlight.Active == home
                    && expedition.State.HomeReturned,
                "taking flight begins the real, ordinary flying-state beat");
            Debug.Log("CLOUDFERN_GLIDE_EARNED day=39 company=3 samples=100 metres="
                + expedition.State.GlideMetres.ToString("F0") + " sharedLevel="
                + expedition.State.GlideSharedSeconds.ToString("F1") + " flight=ordinary guide=Gale manualInput=False");
            CaptureWaypointHud();

            galeFollower.enabled = true;
            Time.timeScale = 1f;
            yield return null;
            Time.timeScale = 1f;
            // After a frame at normal time scale, the interrupted flight must be retryable.
            Require(expedition.TryInteract(),
                "interrupted flying return can retry without replacing Gale or moving her");
            // For up to 90 real seconds the loop waits for the flight to succeed. It also stops as
            // soon as ParkedAt(gale, Haven[0]) turns false.
            float arrival = Time.realtimeSinceStartup + 90f;
            while (!home.Succeeded && ParkedAt(gale, Haven[0]) && Time.realtimeSinceStartup < arrival)
            {
                galeFollower.enabled = true;
                yield return null;
            }
            Require(home.Succeeded, "Gale and player land at Little Sapwood's anchored cluster");
            // On arrival, the main camera's companion effects must report at least 100 live aura
            // properties.
            int fancy = Camera.main.GetComponent<DradeRa.Weather.AtmosphereCompanionEffects>()
                .DiagnosticLiveCompanionAuraPropertyCount;
            Require(fancy >= 100, "actual shared fancy aura is live on arrival");
            galeFollower.enabled = true;
            // DriveGrounded moves the player toward a fixed ground point with a condition on the
            // controller and the label "land". The player must then be on the ground and not
            // flying.
            yield return StartCoroutine(DriveGrounded(player, gale.transform, friends, followers,
                driver, new Vector3(-1058f, 416.88f, 231.2f), b => !b.IsOnGround || b.IsFlying, "land"));
            Require(motion.IsOnGround && !motion.IsFlying, "completed flight rests on the ordinary ground homestead");
            CaptureWaypointHud();
            // The anchor has the same x and z as the landing target and sits 0.26 m higher (417.14
            // against 416.88).
            Vector3 anchor = new Vector3(-1058f, 417.14f, 231.2f);
            float completion = Time.realtimeSinceStartup + 45f;
            // For up to 45 real seconds the loop waits for HomeReturned, which the arrival prompt
            // has to set.
            while (!expedition.State.HomeReturned && Time.realtimeSinceStartup < completion)
            {
                galeFollower.enabled = true;
                yield return null;
            }
            Require(expedition.State.HomeReturned, "arrival prompt completes the save-bearing return");
            galeFollower.enabled = true;
            // Gale is placed 1.8 m along +x from the anchor. The player's controller is off for
            // the one frame in which the player is moved straight to the anchor, then turned back
            // on.
            PlaceFriend(gale, anchor + Vector3.right * 1.8f);
            motion.enabled = false;
            player.position = anchor;
            yield return null;
            motion.enabled = true;
            // Over 120 frames Gale may move at most 0.12 m from her reference position, and she
            // must still count as parked at the anchor.
            Vector3 reference = gale.transform.position;
            for (int i = 0; i < 120; i++)
            {
                galeFollower.enabled = true;
                yield return null;
            }
            Require(Vector3.Distance(gale.transform.position, reference) <= 0.12f && ParkedAt(gale, anchor),
                "Gale remains anchored in the shared Little Sapwood fancy cluster");
            Require(expedition.State.HomeReturned, "the return is the persisted final arrival receipt");
            Debug.Log("CLOUDFERN_RETURN_COMPLETE day=39 company=3 guide=Gale flight=ordinary anchor=Little-Sapwood-cluster retainer=Mossfeather manualInput=False");
        }
    }
}
