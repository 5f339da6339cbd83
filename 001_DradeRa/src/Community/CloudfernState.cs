/*
 * Tracks one save's progress through an ordered chain of Cloudfern stages: invitation, arrival,
 * guide, crossing, rest, glide, loop, three perch timbers, perch restoration, home return, ribbon,
 * home practice, welcome arrival and welcome. Each stage is stored as a flag, a day, a company
 * bitmask and evidence figures. Every Record method first requires IsValid and refuses a stage
 * already recorded. Those after the invitation also need the earlier stage complete and a day no
 * earlier than its day, and all but the invitation and timber calls need an evidence object whose
 * Matches accepts the call. IsValid re-checks the whole chain, so one inconsistency blocks all
 * further recording. The Earned and Validate members test a recorded stage against a day and an
 * exact company.
 */
using System;
using UnityEngine;

namespace DradeRa.Community
{
    /// <summary>
    /// Unity serializes this class through its private fields. A fresh instance has version 1,
    /// every day at -1 and every flag, count and measure at zero, which is the only shape IsValid
    /// accepts for a stage not yet reached.
    /// </summary>
    [Serializable]
    public sealed class CloudfernState
    {
        /// <summary>
        /// Each stage keeps a completion flag, a company bitmask, usually a sample count and one or
        /// more finite measures, while its day is held in the -1-initialised fields further down.
        /// While a stage's flag is false, IsValid requires all of its values to stay zero.
        /// </summary>
        [SerializeField] int invitationCompany;
        [SerializeField] bool invited;
        [SerializeField] bool arrived;
        [SerializeField] int arrivalCompany;
        [SerializeField] int arrivalSamples;
        [SerializeField] float arrivalMetres;
        [SerializeField] float arrivalTravelSeconds;
        [SerializeField] bool guideDemonstrated;
        [SerializeField] int guideCompany;
        [SerializeField] int guideSamples;
        [SerializeField] int guideWaypoints;
        [SerializeField] float guideMetres;
        [SerializeField] float guideObservedSeconds;
        [SerializeField] bool crossed;
        [SerializeField] int crossingCompany;
        [SerializeField] int crossingSamples;
        [SerializeField] float crossingMetres;
        [SerializeField] float crossingRestSeconds;
        [SerializeField] bool rested;
        [SerializeField] int restCompany;
        [SerializeField] int restSamples;
        [SerializeField] float restMetres;
        [SerializeField] float restWatchedSeconds;
        [SerializeField] bool glided;
        [SerializeField] int glideCompany;
        [SerializeField] int glideSamples;
        [SerializeField] float glideMetres;
        [SerializeField] float glideSharedSeconds;
        [SerializeField] float glideLevelSeconds;
        [SerializeField] bool looped;
        [SerializeField] int loopCompany;
        [SerializeField] int loopSamples;
        [SerializeField] float loopMetres;
        /// <summary>
        /// Bits 0, 1 and 2 mark the three timbers, so valid values run from 0 to 7 and 7 means all
        /// are recovered. perchTimberDay and perchTimberCompany keep only the values from the most
        /// recent timber.
        /// </summary>
        [SerializeField] int perchTimbersMask;
        [SerializeField] int perchTimberCompany;
        [SerializeField] bool perchRestored;
        [SerializeField] int perchCompany;
        [SerializeField] int perchSamples;
        [SerializeField] float perchSeconds;
        [SerializeField] bool homeReturned;
        [SerializeField] bool ribbonFitted;
        [SerializeField] bool homePractised;
        [SerializeField] int homeReturnCompany;
        [SerializeField] int homeReturnSamples;
        [SerializeField] int ribbonCompany;
        [SerializeField] int ribbonSamples;
        [SerializeField] int homePracticeCompany;
        [SerializeField] int homePracticeSamples;
        [SerializeField] float homeReturnMetres;
        [SerializeField] float homeReturnSeconds;
        [SerializeField] float ribbonSeconds;
        [SerializeField] float homePracticeMetres;
        [SerializeField] float homePracticeSharedSeconds;
        [SerializeField] float homePracticeLevelSeconds;
        [SerializeField] bool welcomeArrived;
        [SerializeField] bool welcomed;
        [SerializeField] int welcomeArrivalCompany;
        [SerializeField] int welcomeArrivalSamples;
        [SerializeField] int welcomeCompany;
        [SerializeField] int welcomeSamples;
        [SerializeField] float welcomeArrivalMetres;
        [SerializeField] float welcomeArrivalSeconds;
        [SerializeField] float welcomeSeconds;

        // Whether the player has flown home for Welcome back.
        public bool WelcomeArrived => welcomeArrived;
        // Whether the board-schedule welcome has been counted.
        public bool Welcomed => welcomed;
        // The company on the first welcome return.
        public int WelcomeArrivalCompany => welcomeArrivalCompany;

        // Welcome homecoming must be companied beyond the required pair.
        internal static bool WelcomeCompany(int mask) =>
            ValidCompany(mask) && (mask & ~3) != 0;

        // Whether the player has returned home after the Perch restoration.
        public bool HomeReturned => homeReturned;

        // Whether the restored homecoming gait is worn as a regalia.
        public bool RibbonFitted => ribbonFitted;

        // Whether the worn-regalia homecoming practice has been counted.
        public bool HomePractised => homePractised;

        // Whether the perch has been restored.
        public bool PerchRestored => perchRestored;

        // Recovery of one of the three named timbers.
        public bool PerchTimberRecovered(int index) =>
            index >= 0 && index < 3 && (perchTimbersMask & (1 << index)) != 0;

        /// <summary>
        /// Counts the set bits among the low three of the timber mask. For a mask of 5 (timbers 0
        /// and 2) it yields 1 + 0 + 1 = 2.
        /// </summary>
        public int PerchTimberCount =>
            (perchTimbersMask & 1) + ((perchTimbersMask >> 1) & 1) +
            ((perchTimbersMask >> 2) & 1);

        // A valid company that includes the perch companion.
        internal static bool PerchCompany(int mask) =>
            ValidCompany(mask) && (mask & 16) != 0;

        // The recorded perch, glide and home-return evidence.
        public int PerchDay => perchDay;
        /// <summary>
        /// These are plain reads of stored figures and do not consult IsValid.
        /// </summary>
        public int PerchSamples => perchSamples;
        public float PerchSeconds => perchSeconds;
        public float GlideMetres => glideMetres;
        public float GlideSharedSeconds => glideSharedSeconds;
        public float HomeMetres => homeReturnMetres;
        public float HomeSeconds => homeReturnSeconds;

        // A stage counts for a check on day when this save recorded it on or before that day with
        // exactly that company.
        internal bool HomeReturnEarned(int day, int company) =>
            IsValid && homeReturned && homeReturnDay <= day && homeReturnCompany == company;
        internal bool HomePracticeEarned(int day, int company) =>
            IsValid && homePractised && homePracticeDay <= day && homePracticeCompany == company;
        internal bool GlideEarned(int day, int company) =>
            IsValid && glided && glideDay <= day && glideCompany == company;
        /// <summary>
        /// Each Earned check starts with IsValid, so a save that is inconsistent anywhere in the
        /// chain earns nothing. The stage flag is tested before the day, so the -1 day of an
        /// unrecorded stage never decides the result.
        /// </summary>
        internal bool PerchEarned(int day, int company) =>
            IsValid && perchRestored && perchDay <= day && perchCompany == company;

        /// <summary>
        /// Accepts only a non-empty key equal to DradeRaSave.HavenOccasionsStateKey, binding every
        /// key-taking Validate call to that one key.
        /// </summary>
        static bool OwnKey(string key) => !string.IsNullOrEmpty(key) && key == DradeRaSave.HavenOccasionsStateKey;

        /// <summary>
        /// The Validate checks hold a recorded stage of this save (key) to its day and company, and
        /// the given evidence to that stage's minimums in IsValid.
        /// </summary>
        public bool ValidateReturnHome(int day, int company, string key, int samples, float metres, float seconds) =>
            OwnKey(key) && HomeReturnEarned(day, company) && samples >= 30 &&
            float.IsFinite(metres) && metres >= 1000f && float.IsFinite(seconds) && seconds >= 8f;

        /// <summary>
        /// Takes no key, so OwnKey is not consulted. It inlines the stage test on ribbonFitted,
        /// ribbonDay and ribbonCompany and holds the given samples and seconds to the same 30 and 8
        /// minimums IsValid uses for the stored ribbon.
        /// </summary>
        public bool ValidateRibbonHome(int day, int company, int samples, float seconds) =>
            IsValid && ribbonFitted && ribbonDay <= day && ribbonCompany == company &&
            samples >= 30 && float.IsFinite(seconds) && seconds >= 8f;

        /// <summary>
        /// The given evidence must reach 30 samples, 30 metres and 4 seconds, and no level-glide
        /// time is passed or checked here. For example, 30 samples with 29.9 metres fails, while 30
        /// metres and 4 seconds pass if the stage is earned.
        /// </summary>
        public bool ValidateHomePractice(int day, int company, string key, int samples, float metres, float seconds) =>
            OwnKey(key) && HomePracticeEarned(day, company) && samples >= 30 &&
            float.IsFinite(metres) && metres >= 30f && float.IsFinite(seconds) && seconds >= 4f;

        /// <summary>
        /// Only the sample count comes from the caller, while the seconds test reads the stored
        /// perchSeconds. IsValid already requires that value to be finite and at least 8, so the
        /// term holds whenever PerchEarned does.
        /// </summary>
        public bool ValidatePerch(int day, int company, string key, int samples) =>
            OwnKey(key) && PerchEarned(day, company) && samples >= 30 && perchSeconds >= 8f;

        // Whether the returning Cloudfern has ridden the synchronized loop home.
        public bool Looped => looped;

        // Whether the returning Cloudfern has completed the level glide.
        public bool Glided => glided;

        // Whether the returning Cloudfern has rested at the overlook.
        public bool Rested => rested;

        // Whether the returning Cloudfern has crossed home from the sea.
        public bool Crossed => crossed;

        // Whether the guided flight has been shown to the returning Cloudfern.
        public bool GuideDemonstrated => guideDemonstrated;

        /// <summary>
        /// Leaves every field at its initialiser, so a new instance is valid with no stage
        /// recorded. Create builds the same state.
        /// </summary>
        public CloudfernState()
        {
        }

        public static CloudfernState Create() => new CloudfernState();

        public bool Invited => invited;
        /// <summary>
        /// Stays -1 until RecordInvitation succeeds.
        /// </summary>
        public int InvitationDay => invitationDay;
        public bool Arrived => arrived;

        /// <summary>
        /// IsValid accepts only version 1. Any other stored version makes the whole state invalid,
        /// which blocks every Record, Earned and Validate call.
        /// </summary>
        [SerializeField] int version = 1;
        /// <summary>
        /// A day of -1 marks a stage not yet recorded. Recorded days are never negative, because
        /// the invitation needs day &gt;= 0 and every later stage's day is at least its
        /// predecessor's. For example, invitation 2, arrival 2, guide 4 is accepted, but a guide on
        /// day 1 would be refused.
        /// </summary>
        [SerializeField] int invitationDay = -1;
        [SerializeField] int arrivalDay = -1;
        [SerializeField] int guideDay = -1;
        [SerializeField] int crossingDay = -1;
        [SerializeField] int restDay = -1;
        [SerializeField] int glideDay = -1;
        [SerializeField] int loopDay = -1;
        [SerializeField] int perchTimberDay = -1;
        [SerializeField] int perchDay = -1;
        [SerializeField] int homeReturnDay = -1;
        [SerializeField] int ribbonDay = -1;
        [SerializeField] int homePracticeDay = -1;
        [SerializeField] int welcomeArrivalDay = -1;
        [SerializeField] int welcomeDay = -1;

        /// <summary>
        /// Checks every stage in chain order. A recorded stage needs its predecessor recorded, a
        /// day no earlier than the predecessor's, a company passing ValidCompany, and, where it has
        /// evidence, at least 30 samples and finite measures above fixed minimums. An unrecorded
        /// stage must keep day -1 and all else zero, and IsFinite is needed because infinity passes
        /// any &gt;= test. The loop company must also include bit 64, perch stages use PerchCompany
        /// and reach the loop through a full mask of 7, and both welcome stages use WelcomeCompany
        /// with equal masks.
        /// </summary>
        public bool IsValid =>
            version == 1 &&
            (invited
                ? invitationDay >= 0 && ValidCompany(invitationCompany)
                : invitationDay == -1 && invitationCompany == 0) &&
            (arrived
                ? invited && arrivalDay >= invitationDay && ValidCompany(arrivalCompany) &&
                    arrivalSamples >= 30 && float.IsFinite(arrivalMetres) &&
                    arrivalMetres >= 1000f &&
                    float.IsFinite(arrivalTravelSeconds) &&
                    arrivalTravelSeconds >= 8f
                : arrivalDay == -1 && arrivalCompany == 0 && arrivalSamples == 0 &&
                    arrivalMetres == 0f && arrivalTravelSeconds == 0f) &&
            (guideDemonstrated
                ? arrived && guideDay >= arrivalDay && ValidCompany(guideCompany) &&
                    guideSamples >= 30 && guideWaypoints >= 8 &&
                    float.IsFinite(guideMetres) &&
                    guideMetres >= 40f &&
                    float.IsFinite(guideObservedSeconds) &&
                    guideObservedSeconds >= 8f
                : guideDay == -1 && guideCompany == 0 && guideSamples == 0 &&
                    guideWaypoints == 0 && guideMetres == 0f &&
                    guideObservedSeconds == 0f) &&
            (crossed
                ? guideDemonstrated && crossingDay >= guideDay && ValidCompany(crossingCompany) &&
                    crossingSamples >= 30 && float.IsFinite(crossingMetres) &&
                    crossingMetres >= 30f &&
                    float.IsFinite(crossingRestSeconds) &&
                    crossingRestSeconds >= 4f
                : crossingDay == -1 && crossingCompany == 0 && crossingSamples == 0 &&
                    crossingMetres == 0f && crossingRestSeconds == 0f) &&
            (rested
                ? crossed && restDay >= crossingDay && ValidCompany(restCompany) &&
                    restSamples >= 30 && float.IsFinite(restMetres) &&
                    restMetres >= 40f &&
                    float.IsFinite(restWatchedSeconds) &&
                    restWatchedSeconds >= 8f
                : restDay == -1 && restCompany == 0 && restSamples == 0 &&
                    restMetres == 0f && restWatchedSeconds == 0f) &&
            (glided
                ? rested && glideDay >= restDay && ValidCompany(glideCompany) &&
                    glideSamples >= 30 && float.IsFinite(glideMetres) &&
                    glideMetres >= 30f &&
                    float.IsFinite(glideSharedSeconds) &&
                    glideSharedSeconds >= 4f &&
                    float.IsFinite(glideLevelSeconds) &&
                    glideLevelSeconds >= 2f
                : glideDay == -1 && glideCompany == 0 && glideSamples == 0 &&
                    glideMetres == 0f && glideSharedSeconds == 0f &&
                    glideLevelSeconds == 0f) &&
            (looped
                ? glided && loopDay >= glideDay && ValidCompany(loopCompany) &&
                    (loopCompany & 64) != 0 && loopSamples >= 30 &&
                    float.IsFinite(loopMetres) &&
                    loopMetres >= 60f
                : loopDay == -1 && loopCompany == 0 && loopSamples == 0 &&
                    loopMetres == 0f) &&
            // Timbers remain optional until the official synchronized loop;
            // once gathering begins, the company and dated order are bound.
            (perchTimbersMask == 0
                ? perchTimberDay == -1 && perchTimberCompany == 0
                : perchTimbersMask > 0 && perchTimbersMask <= 7 && looped &&
                    perchTimberDay >= loopDay && PerchCompany(perchTimberCompany)) &&
            (perchRestored
                ? perchTimbersMask == 7 && perchDay >= perchTimberDay &&
                    PerchCompany(perchCompany) && perchSamples >= 30 &&
                    float.IsFinite(perchSeconds) &&
                    perchSeconds >= 8f
                : perchDay == -1 && perchCompany == 0 && perchSamples == 0 &&
                    perchSeconds == 0f) &&
            (homeReturned
                ? perchRestored && homeReturnDay >= perchDay &&
                    ValidCompany(homeReturnCompany) && homeReturnSamples >= 30 &&
                    float.IsFinite(homeReturnMetres) &&
                    homeReturnMetres >= 1000f &&
                    float.IsFinite(homeReturnSeconds) &&
                    homeReturnSeconds >= 8f
                : homeReturnDay == -1 && homeReturnCompany == 0 && homeReturnSamples == 0 &&
                    homeReturnMetres == 0f && homeReturnSeconds == 0f) &&
            (ribbonFitted
                ? homeReturned && ribbonDay >= homeReturnDay &&
                    ValidCompany(ribbonCompany) && ribbonSamples >= 30 &&
                    float.IsFinite(ribbonSeconds) &&
                    ribbonSeconds >= 8f
                : ribbonDay == -1 && ribbonCompany == 0 && ribbonSamples == 0 &&
                    ribbonSeconds == 0f) &&
            (homePractised
                ? ribbonFitted && homePracticeDay >= ribbonDay &&
                    ValidCompany(homePracticeCompany) && homePracticeSamples >= 30 &&
                    float.IsFinite(homePracticeMetres) &&
                    homePracticeMetres >= 30f &&
                    float.IsFinite(homePracticeSharedSeconds) &&
                    homePracticeSharedSeconds >= 4f &&
                    float.IsFinite(homePracticeLevelSeconds) &&
                    homePracticeLevelSeconds >= 2f
                : homePracticeDay == -1 && homePracticeCompany == 0 && homePracticeSamples == 0 &&
                    homePracticeMetres == 0f && homePracticeSharedSeconds == 0f &&
                    homePracticeLevelSeconds == 0f) &&
            (welcomeArrived
                ? homePractised && welcomeArrivalDay >= homePracticeDay &&
                    WelcomeCompany(welcomeArrivalCompany) && welcomeArrivalSamples >= 30 &&
                    float.IsFinite(welcomeArrivalMetres) &&
                    welcomeArrivalMetres >= 1000f &&
                    float.IsFinite(welcomeArrivalSeconds) &&
                    welcomeArrivalSeconds >= 8f
                : welcomeArrivalDay == -1 && welcomeArrivalCompany == 0 &&
                    welcomeArrivalSamples == 0 && welcomeArrivalMetres == 0f &&
                    welcomeArrivalSeconds == 0f) &&
            (welcomed
                ? welcomeArrived && welcomeDay >= welcomeArrivalDay &&
                    welcomeCompany == welcomeArrivalCompany &&
                    WelcomeCompany(welcomeCompany) && welcomeSamples >= 30 &&
                    float.IsFinite(welcomeSeconds) &&
                    welcomeSeconds >= 8f
                : welcomeDay == -1 && welcomeCompany == 0 && welcomeSamples == 0 &&
                    welcomeSeconds == 0f);

        /// <summary>
        /// A company is a bitmask over eight positions in which bits 0 and 1 are both set and at
        /// most four bits are set in total. For example, 19 (bits 0, 1 and 4) counts 3 and passes,
        /// and PerchCompany also accepts it. 255 counts 8 and fails, 1 lacks bit 1 and fails before
        /// counting, and negative values fail the range test.
        /// </summary>
        internal static bool ValidCompany(int mask)
        {
            if (mask < 0 || mask > 255 || (mask & 3) != 3)
                return false;
            int count = 0;
            // Counts set bits across the eight positions; nothing above bit 7 can be set once the
            // range check has passed.
            for (int i = 0; i < 8; i++)
                count += (mask >> i) & 1;
            return count <= 4;
        }

        /// <summary>
        /// Needs a valid state, a recorded invitation, no earlier arrival, a day not before the
        /// invitation, a valid company, and evidence whose Matches accepts this scope, day and
        /// company. IsValid then holds the stored figures to 30 samples, 1000 metres and 8 seconds.
        /// </summary>
        internal bool RecordArrival(int day, int company, string scope,
            CloudfernArrivalEvidence evidence)
        {
            if (!IsValid || !invited || arrived || day < invitationDay ||
                !ValidCompany(company) || evidence == null ||
                !evidence.Matches(scope, day, company))
                return false;

            // Fields are written only after every check has passed, so a refused call leaves the
            // state untouched.
            arrived = true;
            arrivalDay = day;
            arrivalCompany = company;
            arrivalSamples = evidence.Samples;
            arrivalMetres = evidence.Metres;
            arrivalTravelSeconds = evidence.SharedTravelSeconds;
            return true;
        }

        /// <summary>
        /// Opens the welcome part of the chain once home practice is recorded. Here the company
        /// must pass WelcomeCompany, which needs a member beyond bits 0 and 1, so mask 3 is refused
        /// and mask 7 (bits 0, 1 and 2) is accepted.
        /// </summary>
        internal bool RecordWelcomeArrival(int day, int company, string key,
            CloudfernArrivalEvidence evidence)
        {
            if (!IsValid || !homePractised || welcomeArrived ||
                day < homePracticeDay || !WelcomeCompany(company) ||
                evidence == null || !evidence.Matches(key, day, company))
                return false;

            welcomeArrived = true;
            welcomeArrivalDay = day;
            welcomeArrivalCompany = company;
            welcomeArrivalSamples = evidence.Samples;
            welcomeArrivalMetres = evidence.Metres;
            welcomeArrivalSeconds = evidence.SharedTravelSeconds;
            return true;
        }

        /// <summary>
        /// Requires exactly the company recorded for the welcome arrival, so an arrival under mask
        /// 7 can only be followed by a welcome rest under mask 7. IsValid checks the same equality,
        /// and the slot reaches only evidence.Matches and is not stored.
        /// </summary>
        internal bool RecordWelcomeRest(int day, int company, string key, int slot,
            CloudfernWelcomeRestEvidence evidence)
        {
            // A one-time board schedule after the arrival itself.
            if (!IsValid || !welcomeArrived || welcomed || day < welcomeArrivalDay ||
                company != welcomeArrivalCompany ||
                !WelcomeCompany(company) || evidence == null ||
                !evidence.Matches(key, slot, company, day))
                return false;

            welcomed = true;
            welcomeDay = day;
            welcomeCompany = company;
            welcomeSamples = evidence.Samples;
            welcomeSeconds = evidence.Seconds;
            return true;
        }

        // Dated homecoming required after the perch is restored.
        internal bool RecordHomeReturn(int day, int company, string key,
            CloudfernArrivalEvidence evidence)
        {
            // Follows the perch restoration and may fall on the perch day itself. It takes
            // arrival-style evidence, and IsValid holds the stored figures to the same 30 sample,
            // 1000 metre and 8 second minimums as the first arrival.
            if (!IsValid || !perchRestored || homeReturned ||
                day < perchDay || !ValidCompany(company) || evidence == null ||
                !evidence.Matches(key, day, company))
                return false;

            homeReturned = true;
            homeReturnDay = day;
            homeReturnCompany = company;
            homeReturnSamples = evidence.Samples;
            homeReturnMetres = evidence.Metres;
            homeReturnSeconds = evidence.SharedTravelSeconds;
            return true;
        }

        // Dated act of wearing the restored gait as regalia.
        internal bool RecordRibbon(int day, int company, string key, int slot,
            CloudfernRibbonEvidence evidence)
        {
            // Follows the home return on the same or a later day. The key and slot reach only
            // evidence.Matches, while day, company, samples and seconds are stored for
            // ValidateRibbonHome and IsValid.
            if (!IsValid || !homeReturned || ribbonFitted ||
                day < homeReturnDay || !ValidCompany(company) || evidence == null ||
                !evidence.Matches(key, slot, company, day))
                return false;

            ribbonFitted = true;
            ribbonDay = day;
            ribbonCompany = company;
            ribbonSamples = evidence.Samples;
            ribbonSeconds = evidence.Seconds;
            return true;
        }

        // Dated practice flown while wearing the homecoming Ribbon.
        internal bool RecordHomePractice(int day, int company, string key, int slot,
            CloudfernGlideEvidence evidence)
        {
            // Takes glide evidence, so the stored metres, shared seconds and level seconds are
            // held by IsValid to 30, 4 and 2, the same minimums as the glide stage.
            if (!IsValid || !ribbonFitted || homePractised ||
                day < ribbonDay || !ValidCompany(company) || evidence == null ||
                !evidence.Matches(key, slot, company, day))
                return false;

            homePractised = true;
            homePracticeDay = day;
            homePracticeCompany = company;
            homePracticeSamples = evidence.Samples;
            homePracticeMetres = evidence.Metres;
            homePracticeSharedSeconds = evidence.SharedFlightSeconds;
            homePracticeLevelSeconds = evidence.LevelGlideSeconds;
            return true;
        }

        // Dated recovery of one named timber after the synchronized loop.
        internal bool RecordPerchTimber(int day, int company, int index)
        {
            // Runs once per timber until the perch is restored. Indices may come in any order but
            // on non-decreasing days, and the first call only needs day >= loopDay because
            // perchTimberDay starts at -1. For example, index 0 on day 5, index 2 on day 5 and
            // index 1 on day 7 give masks 1, 5 and then 7, and each company must include bit 16.
            if (!IsValid || !looped || perchRestored || day < loopDay ||
                day < perchTimberDay || !PerchCompany(company) || index < 0 ||
                index > 2 || PerchTimberRecovered(index))
                return false;

            perchTimbersMask |= 1 << index;
            // Each timber overwrites the day and company, so only the latest recovery's values
            // survive, and RecordPerch measures its day from that last timber.
            perchTimberDay = day;
            perchTimberCompany = company;
            return true;
        }

        // Dated restoration of the perch once all timbers are recovered.
        internal bool RecordPerch(int day, int company, string key, int slot,
            CloudfernPerchEvidence evidence)
        {
            // Restoration needs all three timbers (mask 7) and a day no earlier than the last
            // timber's. The company must again include bit 16, but it is not compared with the
            // timber company.
            if (!IsValid || perchRestored || perchTimbersMask != 7 ||
                day < perchTimberDay || !PerchCompany(company) ||
                evidence == null || !evidence.Matches(key, slot, company, day))
                return false;

            perchRestored = true;
            perchDay = day;
            perchCompany = company;
            perchSamples = evidence.Samples;
            perchSeconds = evidence.Seconds;
            return true;
        }

        internal bool RecordLoop(int day, int company, string scope, int slot,
            CloudfernLoopEvidence evidence)
        {
            // Follows the glide on the same or a later day. IsValid holds the stored loop to 30
            // samples and 60 metres and requires bit 64 in its company.
            if (!IsValid || !glided || looped || day < glideDay ||
                !ValidCompany(company) || evidence == null ||
                !evidence.Matches(scope, slot, company, day))
                return false;

            looped = true;
            loopDay = day;
            loopCompany = company;
            loopSamples = evidence.Samples;
            loopMetres = evidence.Metres;
            return true;
        }

        internal bool RecordGlide(int day, int company, string scope, int slot,
            CloudfernGlideEvidence evidence)
        {
            // Follows the rest and stores both the shared flight time and the level-glide time,
            // which IsValid holds to at least 4 and 2 seconds with 30 metres.
            if (!IsValid || !rested || glided || day < restDay ||
                !ValidCompany(company) || evidence == null ||
                !evidence.Matches(scope, slot, company, day))
                return false;

            glided = true;
            glideDay = day;
            glideCompany = company;
            glideSamples = evidence.Samples;
            glideMetres = evidence.Metres;
            glideSharedSeconds = evidence.SharedFlightSeconds;
            glideLevelSeconds = evidence.LevelGlideSeconds;
            return true;
        }

        internal bool RecordRest(int day, int company, string scope, int slot,
            CloudfernRestEvidence evidence)
        {
            // Follows the crossing. The evidence's watched seconds become restWatchedSeconds,
            // which IsValid holds to at least 8 seconds alongside 40 metres.
            if (!IsValid || !crossed || rested || day < crossingDay ||
                !ValidCompany(company) || evidence == null ||
                !evidence.Matches(scope, slot, company, day))
                return false;

            rested = true;
            restDay = day;
            restCompany = company;
            restSamples = evidence.Samples;
            restMetres = evidence.Metres;
            restWatchedSeconds = evidence.WatchedSeconds;
            return true;
        }

        internal bool RecordCrossing(int day, int company, string scope, int slot,
            CloudfernCrossingEvidence evidence)
        {
            // Follows the guided flight on the same or a later day. IsValid holds the stored
            // figures to 30 metres and 4 rest seconds.
            if (!IsValid || !guideDemonstrated || crossed || day < guideDay ||
                !ValidCompany(company) || evidence == null ||
                !evidence.Matches(scope, slot, company, day))
                return false;

            crossed = true;
            crossingDay = day;
            crossingCompany = company;
            crossingSamples = evidence.Samples;
            crossingMetres = evidence.Metres;
            crossingRestSeconds = evidence.RestSeconds;
            return true;
        }

        internal bool RecordGuide(int day, int company, string scope, int slot,
            CloudfernGuideEvidence evidence)
        {
            // Follows the arrival. The waypoint count and metres come from evidence.Flight and the
            // seconds from the evidence itself, and IsValid requires at least 8 waypoints, 40
            // metres and 8 seconds.
            if (!IsValid || !arrived || guideDemonstrated || day < arrivalDay ||
                !ValidCompany(company) || evidence == null ||
                !evidence.Matches(scope, slot, company, day))
                return false;

            guideDemonstrated = true;
            guideDay = day;
            guideCompany = company;
            guideSamples = evidence.Samples;
            guideWaypoints = evidence.Flight.Waypoints;
            guideMetres = evidence.Flight.Metres;
            guideObservedSeconds = evidence.Seconds;
            return true;
        }

        internal bool RecordInvitation(int day, int company)
        {
            // The first stage takes no evidence, only a non-negative day (-1 is reserved for
            // unrecorded) and a valid company. A second invitation is refused because invited is
            // already set.
            if (!IsValid || invited || day < 0 || !ValidCompany(company))
                return false;

            invited = true;
            invitationDay = day;
            invitationCompany = company;
            return true;
        }
    }
}
