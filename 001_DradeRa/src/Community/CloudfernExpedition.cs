/*
 * Runs a chain of ten Cloudfern missions for the player, Gale and other party friends. Each
 * mission unlocks only when the previous one is unlocked, its saved state flag is set and the
 * previous mission is complete. TryInteract and TryGetHudPrompt route to the latest requested
 * mission first. A started mission keeps a progress object that Update samples with fixed-time
 * deltas, and it cancels when the party mask, save slot or a friend's teleport recovery revision
 * differs from the values captured at start. Finished evidence is saved through
 * HavenOccasionController before the mission timeline is notified, and Cancel clears every mission
 * and releases held friends.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    /// <summary>
    /// One instance per scene: Awake disables any second copy. TryInteract, TryGetHudPrompt and
    /// TryGetCompassTarget are the public entry points. Each mission follows the same pattern: a
    /// Requested property, a Company or Context check, a Try/Begin method started by the context
    /// action, an Update and Sample pair that advances the progress, a Cancel that clears it, and a
    /// Prompt for the HUD.
    /// </summary>
    public sealed class CloudfernExpedition:
        MonoBehaviour, DradeRa.UI.IGameplayHudSource
    {
        /// <summary>
        /// Mission ids are used both to query MissionTimelineController and to choose a compass
        /// target in TryGetCompassTarget. The unlock chain, not the id text, decides which mission
        /// follows which.
        /// </summary>
        public const string ArrivalId="cloudfern-02";

        /// <summary>
        /// End point of the arrival journey. Every actor must finish within 9 planar units of it,
        /// and AdminLandingPoint exposes it.
        /// </summary>
        [SerializeField] private Vector3 landingPoint;

        /// <summary>
        /// Non-null only while the arrival journey runs. Null means it has not started, has been
        /// recorded or has been cancelled.
        /// </summary>
        private CloudfernArrivalProgress arrival;

        /// <summary>
        /// Companions captured when the arrival is idle, in party order. Once the journey runs, the
        /// party must resolve to the same friends in the same order. Entry i lines up with
        /// arrivalRevisions[i] and with actor i+1 in each sample, because the player is always
        /// prepended at index 0.
        /// </summary>
        private readonly List<
            DradeRa.Creatures.Dragonettes
            .DragonetteRecoveryController>
            arrivalFriends=new();

        /// <summary>
        /// Participant mask captured at start. ArrivalCompany refuses any later mask that differs.
        /// </summary>
        private int arrivalCompany;

        /// <summary>
        /// Teleport recovery revision of each captured friend at start, in the same order as
        /// arrivalFriends. Any later change cancels the journey.
        /// </summary>
        private int[] arrivalRevisions;

        /// <summary>
        /// Fixed time of the last sample. The next Observe receives the difference as its elapsed
        /// seconds.
        /// </summary>
        private float arrivalSampleTime;

        /// <summary>
        /// Time.time when the group first met the landing conditions, or -1 when it is not resting.
        /// Four continuous seconds are needed before the arrival is recorded.
        /// </summary>
        float arrivalRestSince=-1f;

        public const string CrossingId="cloudfern-04";

        private CloudfernCrossingSites crossingSites;

        /// <summary>
        /// Enabled mesh collider of the scene's single mapped fallen trunk. OnTrunk raycasts
        /// against it alone.
        /// </summary>
        private MeshCollider crossingTrunk;

        /// <summary>
        /// Single terrain collider in the Cloudfern scene. It is needed only when the crossing
        /// sites define bank anchors.
        /// </summary>
        private TerrainCollider crossingGround;

        private CloudfernCrossingProgress crossing;

        /// <summary>
        /// Mask, slot and Gale's revision captured at start. CrossingCompany compares against all
        /// three while a crossing runs.
        /// </summary>
        private int crossingCompany;

        private int crossingSlot;

        private int crossingRevision;

        private float crossingSampleTime;

        public const string GlideId="cloudfern-06";

        private CloudfernGlideSites glideSites;

        private CloudfernGlideProgress glide;

        private int glideCompany;

        private int glideSlot;

        private int glideRevision;

        private float glideSampleTime;

        public const string GuideId="cloudfern-03";

        /// <summary>
        /// Asset loaded from Resources. Unlike the other site assets, it is loaded only once per
        /// component (see LoadGuideSites).
        /// </summary>
        private CloudfernGuideSites guideSites;

        /// <summary>
        /// Set after the first load attempt. A failed or invalid load is not retried.
        /// </summary>
        private bool guideSitesChecked;

        private bool guideSitesValid;

        /// <summary>
        /// Gale's flight component that flies the demonstration route. It is reused if present,
        /// otherwise added at start.
        /// </summary>
        private HavenGaleThankYouFlight demonstration;

        /// <summary>
        /// Non-null while the player is watching the demonstration. UpdateGuide feeds it each
        /// frame.
        /// </summary>
        private CloudfernGuideObservation observation;

        private int guideCompany;

        private int guideSlot;

        /// <summary>
        /// Gale's development stage at start. A different stage later makes GuideWatching false.
        /// </summary>
        private DradeRa.Creatures.Dragonettes.DragonetteDevelopmentStage guideStage;

        /// <summary>
        /// Raycast buffer for the line-of-sight test to Gale. A completely filled buffer is treated
        /// as blocked sight.
        /// </summary>
        private readonly RaycastHit[] guideSightHits=new RaycastHit[24];

        public const string HomeId="cloudfern-09";

        private CloudfernHomeSites homeSites;

        /// <summary>
        /// The home mission runs in three phases that share the same company fields: return to
        /// Haven, fit the ribbon, then practise. At most one of these three progress objects is
        /// non-null at a time.
        /// </summary>
        private CloudfernArrivalProgress homeReturn;

        private CloudfernRibbonWorkProgress homeFit;

        private CloudfernGlideProgress homePractice;

        private readonly List<
            DradeRa.Creatures.Dragonettes
            .DragonetteRecoveryController>
            homeFriends=new();
        private int homeCompany;

        private int homeSlot;

        private int[] homeRevisions;

        private float homeSampleTime;

        /// <summary>
        /// Start of the four-second settled rest at the end of the return phase, or -1 when the
        /// group is not settled.
        /// </summary>
        private float homeRestSince=-1f;

        /// <summary>
        /// True only while Gale is held in a journey activity for the ribbon fit. It switches
        /// HomeCompany to expect Gale in a resident activity instead of following.
        /// </summary>
        private bool homeGaleHeld;

        public const string LoopId="cloudfern-07";

        private CloudfernLoopSites loopSites;

        private CloudfernLoopProgress loop;

        /// <summary>
        /// Blaze's recovery controller. It is resolved in TryBeginLoop or LoopPrompt because
        /// LoopCompany needs it.
        /// </summary>
        private DradeRa.Creatures.Dragonettes.DragonetteRecoveryController loopBlaze;

        private int loopCompany;

        private int loopSlot;

        /// <summary>
        /// Gale's and Blaze's teleport revisions at loop start. A change in either one cancels the
        /// loop.
        /// </summary>
        private int galeLoopRevision;

        private int blazeLoopRevision;

        private float loopSampleTime;

        public const string PerchId="cloudfern-08";

        private CloudfernPerchSites perchSites;

        private CloudfernPerchWorkProgress perchWork;

        /// <summary>
        /// Violet's controller, found when restoration starts. Its position is passed to every
        /// perch work sample.
        /// </summary>
        private DradeRa.Creatures.Dragonettes.DragonetteRecoveryController perchViolet;

        /// <summary>
        /// Companions held in journey activities during perch restoration. CancelPerch releases
        /// each of them.
        /// </summary>
        private readonly List<
            DradeRa.Creatures.Dragonettes
            .DragonetteRecoveryController>
            perchHelpers=new();
        private int perchCompany;

        private int perchSlot;

        private int[] perchRevisions;

        private float perchSampleTime;

        public const string RestId="cloudfern-05";

        private CloudfernRestSites restSites;

        /// <summary>
        /// The scene's single wind cue, found at rest start. Its breeze strength and look point
        /// feed each rest sample.
        /// </summary>
        private CloudfernWindCue restCue;

        private CloudfernRestProgress restJourney;

        private int restCompany;

        private int restSlot;

        private int restRevision;

        private float restSampleTime;

        /// <summary>
        /// Separate raycast buffer for the sight test to the wind cue. It is sized like
        /// guideSightHits and follows the same full-buffer rule.
        /// </summary>
        private readonly RaycastHit[] restSightHits=new RaycastHit[24];

        public const string WelcomeId="cloudfern-10";

        /// <summary>
        /// The welcome return reuses the arrival progress type, travelling from the home site to
        /// the perch centre.
        /// </summary>
        private CloudfernArrivalProgress welcomeJourney;

        private CloudfernWelcomeRestProgress welcomeRest;

        private readonly List<
            DradeRa.Creatures.Dragonettes
            .DragonetteRecoveryController>
            welcomeFriends=new();
        /// <summary>
        /// Mask, slot and revisions captured by CaptureWelcome and compared by WelcomeContext while
        /// a welcome phase runs.
        /// </summary>
        private int welcomeMask;

        private int welcomeSlot;

        private int[] welcomeRevisions;

        private float welcomeSampleTime;

        /// <summary>
        /// Time.time before which a welcome rest cannot start. It is set to 30 seconds after a
        /// completed rest.
        /// </summary>
        private float welcomeNextRepeat;

        /// <summary>
        /// True once companions have been asked to hold in journey activities for the welcome rest.
        /// CancelWelcome releases them only when this is set.
        /// </summary>
        private bool welcomeHeld;

        /// <summary>
        /// True when the rest starts after the welcome has already been saved. A repeat rest skips
        /// saving and mission notification.
        /// </summary>
        private bool welcomeRepeating;

        /// <summary>
        /// Start of the four-second settled rest after the welcome journey completes, or -1.
        /// </summary>
        private float welcomeArrivalRest=-1f;

        public const string InvitationId="cloudfern-01";

        [SerializeField] private Transform player;

        [SerializeField] private DradeRa.Creatures.Dragonettes.DragonetteRecoveryController gale;

        [SerializeField] private Vector3 havenPoint;

        [SerializeField] private Vector3 horizonPoint;

        /// <summary>
        /// Child transform created in Awake. Every compass target moves this one object, so its
        /// position reflects the last TryGetCompassTarget call.
        /// </summary>
        private Transform compass;

        /// <summary>
        /// Save state key captured at Awake. Every mission records it, and Update cancels
        /// everything when the live key differs.
        /// </summary>
        private string scope;

        /// <summary>
        /// True while Gale is held for the invitation. wasFollowing records whether a journey or a
        /// resident activity was started, so Cancel ends the matching one.
        /// </summary>
        private bool guideHeld;

        private bool wasFollowing;

        /// <summary>
        /// Time.time when the invitation hold began, or -1 when idle. Four seconds of continued
        /// readiness records the invitation.
        /// </summary>
        private float sharedSince=-1f;

        public Vector3 AdminLandingPoint
            => landingPoint;

        public bool ArrivalUnlocked =>
            Unlocked&&State.Invited&&
            DradeRa.Missions.MissionTimelineController
                .IsComplete(InvitationId);

        /// <summary>
        /// Requested means unlocked, accepted, tracked and not yet complete. Every other mission's
        /// Requested property has this shape except WelcomeRequested.
        /// </summary>
        private bool ArrivalRequested =>
            ArrivalUnlocked&&
            DradeRa.Missions
                .MissionTimelineController.IsAccepted(ArrivalId)&&
            DradeRa.Missions
                .MissionTimelineController.IsTracked(ArrivalId)&&
            !DradeRa.Missions
                .MissionTimelineController.IsComplete(ArrivalId);

        /// <summary>
        /// Horizontal distance that ignores height. For example, a=(3,10,4) and b=(0,0,0) give 5,
        /// because the 10-unit rise is projected away.
        /// </summary>
        static float Planar(Vector3 a,Vector3 b)
        => Vector3.ProjectOnPlane(a-b,Vector3.up).magnitude;

        /// <summary>
        /// Whether an actor stands on dry ground. Anything at or below height 10.7 is never dry.
        /// The player uses its dragon controller flags: grounded, not flying and not swimming. A
        /// friend needs both a recovery controller and a FollowMyLeader, must not be sharing flight
        /// or swimming, and must have activity ground found with a .55 search within 1.1 units
        /// vertically. A friend missing either component returns false.
        /// </summary>
        bool Dry(Transform actor)
        {
            if(actor.position.y<=10.7f)
                return false;

            if(actor==player)
            {
                var c=player
                    .GetComponent<WowDragonController>();

                return c.IsOnGround&&!c.IsFlying&&
                    !c.IsSwimming;
            }

            var f=actor.GetComponent<
                DradeRa.Creatures.Dragonettes
                .DragonetteRecoveryController>();

            var follow=actor.GetComponent<FollowMyLeader>();

            return f&&follow&&
                !follow.IsSharingFlight&&
                !follow.IsSharingSwimming&&
                f.TryGetActivityGround(
                    actor.position,out var ground,.55f)&&
                Mathf.Abs(actor.position.y-ground.y)<1.1f;
        }

        /// <summary>
        /// Checks the whole arrival party and returns its mask through out. The mask stays 0 if the
        /// early party checks fail, and holds the party mask when a later check fails.
        /// </summary>
        bool ArrivalCompany(out int mask)
        {
            mask=0;

            var party=HavenJourneyPartyController.Active;

            // Requires an available component and a party that owns the current save, is not in a
            // camp activity and includes Gale.
            if(
                !IsAvailable||!party||
                !party.OwnsCurrentSave||
                party.IsCampActivityActive||
                !party.State.Contains(HavenFriend.Gale)
            )
                return false;

            mask=party.State.ParticipantMask;

            if(!CloudfernState.ValidCompany(mask))
                return false;

            // A companion that FindCommunityFriend cannot resolve, or that has no recovery
            // controller, becomes null here and fails the check below.
            var friends=party.State.Companions
                .Select(f =>
                    HavenOccasionController.Active
                        .FindCommunityFriend(f)
                        ?.GetComponent<
                            DradeRa.Creatures.Dragonettes
                            .DragonetteRecoveryController>()
                )
                .ToArray();

            // Each friend must be active, have a saved residence, be following the player, be free
            // of tree traversal and assignments, and be within 40 planar units of the player.
            if(friends.Any(f =>
                !f||
                !f.gameObject.activeInHierarchy||
                !f.HasSavedResidence||
                !f.IsFollowingPlayer||
                f.IsTreeTraversalActive||
                f.HasActiveAssignment||
                Planar(
                    f.transform.position,
                    player.position
                )>40f
            ))
                return false;

            // While the journey runs, the mask must match and SequenceEqual requires the same
            // friends in the same order. A reordered party therefore cancels.
            if(arrival!=null)
            {
                if(
                    mask!=arrivalCompany||
                    !friends.SequenceEqual(arrivalFriends)
                )
                    return false;
            }

            // The friend list is refreshed only while idle, so prompt checks before the start keep
            // it current and TryBeginArrival uses the list this call just validated.
            if(arrival==null)
            {
                arrivalFriends.Clear();
                arrivalFriends.AddRange(friends);
            }

            return true;
        }

        /// <summary>
        /// Starts the arrival when idle, unpaused, not blocked by the timeline, in the same save
        /// scope and with a valid company. The player must be dry within 6 units of havenPoint, and
        /// every friend dry within 9.
        /// </summary>
        bool TryBeginArrival()
        {
            if(
                arrival!=null||
                Time.timeScale<=0f||
                DradeRa.Missions
                    .MissionTimelineController
                    .BlocksContextInput||
                scope!=
                DradeRaSave.HavenOccasionsStateKey||
                !ArrivalCompany(out var mask)
            )
                return false;

            if(
                Planar(player.position,havenPoint)>6f||
                !Dry(player)||
                arrivalFriends.Any(f =>
                    !Dry(f.transform)||
                    Planar(
                        f.transform.position,
                        havenPoint
                    )>9f
                )
            )
                return false;

            // The progress is keyed to the save scope, the current calendar day and the mask, and
            // it runs from the haven point to the landing point.
            arrival=new CloudfernArrivalProgress(
                scope,
                DradeRa.Atmosphere
                    .FantasyDayNightController.Active
                    .CalendarDate.TotalDays,
                mask,
                havenPoint,
                landingPoint
            );
            arrivalCompany=mask;
            // Revisions are read in arrivalFriends order so UpdateArrival can compare them by
            // index.
            arrivalRevisions=arrivalFriends
                .Select(f =>
                    f.GetComponent<FollowMyLeader>()
                        .TeleportRecoveryRevision
                )
                .ToArray();
            arrivalSampleTime=Time.fixedTime;

            // Position arrays always put the player at index 0, followed by the friends in
            // captured order.
            var positions=arrivalFriends
                .Select(f => f.transform.position)
                .Prepend(player.position)
                .ToArray();

            // Seeds the progress with a first observation that reports nobody flying, everyone dry
            // and the company valid, matching the checks just passed. The step is .02 seconds.
            arrival.Observe(scope,
                DradeRa.Atmosphere
                    .FantasyDayNightController.Active
                    .CalendarDate.TotalDays,
                mask,positions,
                new bool[positions.Length],
                Enumerable.Repeat(
                    true,positions.Length
                ).ToArray(),true,.02f);

            return true;
        }

        /// <summary>
        /// Advances the arrival once per new fixed step. An invalid company, a scope change or a
        /// teleport revision change cancels. Completion requires four seconds of continued rest at
        /// the landing before saving.
        /// </summary>
        void UpdateArrival()
        {
            if(arrival==null)
                return;

            if(
                !ArrivalRequested||
                scope!=
                DradeRaSave.HavenOccasionsStateKey||
                !ArrivalCompany(out var mask)
            ){
                CancelArrival();
                return;
            }

            // A friend whose teleport recovery revision moved since the start cancels the whole
            // journey.
            for(int i=0;i<arrivalFriends.Count;i++)
            {
                if(
                    arrivalFriends[i]
                        .GetComponent<FollowMyLeader>()
                        .TeleportRecoveryRevision!=
                    arrivalRevisions[i]
                )
                {
                    CancelArrival();
                    return;
                }
            }

            // Paused, or no new fixed step since the last sample: skip, so the elapsed value
            // passed to Observe is always positive.
            if(
                Time.timeScale<=0f||
                Time.fixedTime<=arrivalSampleTime
            )
                return;

            var actors=arrivalFriends
                .Select(f => f.transform)
                .Prepend(player)
                .ToArray();

            var wings=player
                .GetComponent<WowDragonController>();

            // Flying flags line up with actors. The player counts when flying or swimming, and a
            // friend counts when sharing flight or swimming.
            var flying=arrivalFriends
                .Select(f =>
                {
                    var follow=f.GetComponent<FollowMyLeader>();
                    return
                        follow.IsSharingFlight||
                        follow.IsSharingSwimming;
                })
                .Prepend(wings.IsFlying||wings.IsSwimming)
                .ToArray();

            var dry=actors.Select(Dry).ToArray();

            arrival.Observe(scope,
                DradeRa.Atmosphere
                    .FantasyDayNightController.Active
                    .CalendarDate.TotalDays,
                mask,
                actors.Select(a => a.position).ToArray(),
                flying,dry,true,
                Time.fixedTime-arrivalSampleTime
            );
            arrivalSampleTime=Time.fixedTime;

            // A failed progress ends the journey without saving.
            if(arrival.Failed)
            {
                CancelArrival();
                return;
            }

            // Settled means the progress is complete, the Cloudfern scene is loaded, every actor
            // is within 9 planar units of the landing and everyone is dry.
            bool group=arrival.Complete&&
                UnityEngine
                    .SceneManagement.SceneManager
                    .GetSceneByName("Cloudfern")
                    .isLoaded&&
                actors.All(a =>
                    Planar(a.position,landingPoint)<=9f)&&
                dry.All(v => v);

            // Any break in the settled state restarts the four-second wait.
            if(!group)
            {
                arrivalRestSince=-1f;
                return;
            }

            if(arrivalRestSince<0f)
                arrivalRestSince=Time.time;

            // For example, settling at Time.time 20 saves no earlier than 24.
            if(Time.time-arrivalRestSince<4f)
                return;

            // The mission is notified and Gale speaks only if the save accepts the evidence.
            // Either way the journey is cleared below.
            if(
                HavenOccasionController.Active
                    .RecordCloudfernArrival(
                        DradeRa.Atmosphere
                            .FantasyDayNightController.Active
                            .CalendarDate.TotalDays,
                        mask,
                        arrival.Evidence()
                    )
            ){
                DradeRa.Missions
                    .MissionTimelineController
                    .NotifyMissionCompleted(ArrivalId);

                gale.GetComponent<
                    DradeRa.Creatures.Dragonettes
                    .DragonetteSocialActivityPresentation
                >()?.ShowOccasionResponse(
                    "A ledge out of the wind. We can arrive together " +
                    "and take our time.",6f);
            }

            CancelArrival();
        }

        void CancelArrival()
        {
            arrival=null;

            arrivalFriends.Clear();

            arrivalRevisions=null;

            arrivalRestSince=-1f;
        }

        /// <summary>
        /// Shows the arrival prompt within 25 planar units of the haven point before the start, or
        /// of the landing point once the journey runs. The action label appears only when
        /// TryBeginArrival's start conditions would pass.
        /// </summary>
        bool ArrivalPrompt(
            out DradeRa.UI.GameplayHudPrompt prompt
        )
        {
            prompt=default;

            bool near=Planar(
                    player.position,
                    arrival==null?havenPoint:landingPoint
                )<=25f;

            if(!near)
                return false;

            // Repeats TryBeginArrival's position and company checks. ArrivalCompany also refreshes
            // arrivalFriends while idle, so the friend checks below use the current party.
            bool ready=arrival==null&&
                ArrivalCompany(out _)&&
                Dry(player)&&
                Planar(player.position,havenPoint)<=6f&&
                arrivalFriends.All(f =>
                    Dry(f.transform)&&
                    Planar(
                        f.transform.position,
                        havenPoint
                    )<=9f
                );

            // The detail text follows the journey phase: not started, resting at the ledge, or
            // still travelling.
            string detail=arrival==null
                ? "Invite Gale and begin at Haven. Travel using your " +
                  "existing flight or swimming lessons."
                : arrivalRestSince>=0f
                ? "Rest together on the sheltered ledge."
                : "Reach the Cloudfern landing with everyone; wait " +
                  "when friends fall behind.";

            prompt=new(
                "A ledge out of the wind",
                detail,
                ready
                    ? DradeRaControls.ContextActionLabel
                    : "",
                ready
                    ? "Begin the shared journey"
                    : "",136,
                new(.4f,.7f,.65f)
            );

            return true;
        }

        /// <summary>
        /// Unlocks after the guide mission is complete and its demonstration is saved in state.
        /// </summary>
        public bool CrossingUnlocked =>
            GuideUnlocked&&
            State.GuideDemonstrated&&
            DradeRa.Missions
                .MissionTimelineController
                .IsComplete(GuideId);

        bool CrossingRequested =>
            CrossingUnlocked&&
            DradeRa.Missions
                .MissionTimelineController
                .IsAccepted(CrossingId)&&
            DradeRa.Missions
                .MissionTimelineController
                .IsTracked(CrossingId)&&
            !DradeRa.Missions
                .MissionTimelineController
                .IsComplete(CrossingId);

        /// <summary>
        /// Loads the site asset from Resources on demand and retries on every call while it is
        /// missing. It succeeds only for a valid asset.
        /// </summary>
        bool LoadCrossingSites()
        {
            if(!crossingSites)
            {
                crossingSites=Resources
                    .Load<CloudfernCrossingSites>(
                        "CloudfernCrossingSites"
                    );
            }

            return crossingSites&&crossingSites.IsValid;
        }

        /// <summary>
        /// Company check for the Gale-only missions. The Cloudfern scene must be loaded, Gale must
        /// be following, free and within 20 planar units, and both Gale and the player must be dry.
        /// </summary>
        bool CrossingCompany()
        {
            var party=HavenJourneyPartyController.Active;

            if(
                !CrossingRequested||
                scope!=
                DradeRaSave.HavenOccasionsStateKey||
                !SceneManager.GetSceneByName(
                    "Cloudfern"
                ).isLoaded||
                !party||
                !party.OwnsCurrentSave||
                party.IsCampActivityActive||
                !party.State.Contains(HavenFriend.Gale)||
                !CloudfernState.ValidCompany(
                    party.State.ParticipantMask
                )||
                !gale.gameObject.activeInHierarchy||
                !gale.IsFollowingPlayer||
                gale.IsPerformingResidentActivity||
                gale.IsTreeTraversalActive||
                gale.HasActiveAssignment||
                Planar(
                    player.position,
                    gale.transform.position
                )>20f||
                !Dry(player)||
                !Dry(gale.transform)
            )
                return false;

            // Because && binds tighter than ||, this reads as: no crossing yet, or the mask, save
            // slot and Gale's revision all still match the values captured at start.
            return crossing==null||
                party.State.ParticipantMask==
                    crossingCompany&&
                DradeRaSave.ActiveSlotIndex==
                    crossingSlot&&
                gale
                    .GetComponent<FollowMyLeader>()
                    .TeleportRecoveryRevision==
                    crossingRevision;
        }

        /// <summary>
        /// Starts the crossing with the player within 6 and Gale within 9 of the start. It also
        /// locates the scene's trunk and ground colliders that the samples need.
        /// </summary>
        bool TryBeginCrossing()
        {
            if(
                crossing!=null||
                Time.timeScale<=0f||
                DradeRa.Missions
                    .MissionTimelineController
                    .BlocksContextInput||
                !LoadCrossingSites()||
                !CrossingCompany()||
                Planar(player.position,crossingSites.Start)>6f||
                Planar(gale.transform.position,
                    crossingSites.Start)>9f
            )
                return false;

            var c=SceneManager
                .GetSceneByName("Cloudfern");

            // SingleOrDefault yields null when no transform has this name and throws if more than
            // one does, so the scene must contain at most one.
            var mapped=c.GetRootGameObjects()
                .SelectMany(g =>
                    g.GetComponentsInChildren<Transform>())
                .SingleOrDefault(t =>
                    t.name==
                    "Fallen trunk crossing - mapped candidate"
                );

            crossingTrunk=mapped
                ? mapped.GetComponentInChildren<MeshCollider>()
                : null;

            // Without an enabled trunk collider OnTrunk could never succeed, so the crossing
            // refuses to start.
            if(
                !crossingTrunk||
                !crossingTrunk.enabled
            )
            {
                Debug.LogWarning(
                    "Cloudfern crossing requires its actual " +
                    "supported fallen-trunk collider",this
                );
                return false;
            }

            crossingGround=c.GetRootGameObjects()
                .SelectMany(g =>
                    g.GetComponentsInChildren<TerrainCollider>())
                .SingleOrDefault();

            // Terrain is required only when the sites define bank anchors, because OnReceivingBank
            // uses it only then.
            if(
                crossingSites.HasBankAnchors&&
                !crossingGround
            )
            {
                Debug.LogWarning(
                    "Cloudfern receiving bank requires its " +
                    "owned native ground",this
                );
                return false;
            }

            // Mask, slot and revision are captured before the progress exists. CrossingCompany
            // passes trivially until crossing is set, then compares against them.
            crossingCompany=HavenJourneyPartyController
                .Active.State.ParticipantMask;

            crossingSlot=DradeRaSave.ActiveSlotIndex;

            crossingRevision=gale
                .GetComponent<FollowMyLeader>()
                .TeleportRecoveryRevision;

            crossing=new(
                scope,
                crossingSlot,
                crossingCompany,
                DradeRa.Atmosphere
                    .FantasyDayNightController.Active
                    .CalendarDate.TotalDays,
                crossingSites.Start,
                crossingSites.Finish
            );

            crossingSampleTime=Time.fixedTime;

            // The first sample may already fail or record and clear the crossing. The return value
            // reports whether the crossing is still running afterwards.
            SampleCrossing(.02f);

            return crossing!=null;
        }

        /// <summary>
        /// Casts 4 units down from 2 units above the actor against the trunk collider only.
        /// Standing on it needs a hit within 1.1 units of the actor's height and a normal with y at
        /// least .8, which is a slope of no more than about 37 degrees.
        /// </summary>
        bool OnTrunk(Transform actor)
        {
            if(!crossingTrunk)
                return false;

            bool hit=crossingTrunk.Raycast(
                new(
                    actor.position+Vector3.up*2f,
                    Vector3.down
                ),
                out var hits,4f
            );

            return hit&&
                Mathf.Abs(
                    actor.position.y-hits.point.y
                )<1.1f&&
                hits.normal.y>=.8f;
        }

        /// <summary>
        /// Always true without bank anchors. Otherwise the player must be within 2 and Gale within
        /// 7 of the finish bank, with the player standing on fairly level terrain found by the same
        /// downward ray test as OnTrunk.
        /// </summary>
        bool OnReceivingBank()
        {
            if(!crossingSites.HasBankAnchors)
                return true;

            if(
                !crossingGround||
                Planar(
                    player.position,
                    crossingSites.FinishBank
                )>2f||
                Planar(
                    gale.transform.position,
                    crossingSites.FinishBank
                )>7f
            )
                return false;

            bool hit=crossingGround.Raycast(
                new(
                    player.position+Vector3.up*2f,
                    Vector3.down
                ),
                out var hits,4f
            );

            return hit&&
                Mathf.Abs(
                    player.position.y-hits.point.y
                )<1.1f&&
                hits.normal.y>=.8f;
        }

        /// <summary>
        /// Feeds one step to the crossing progress. The mask is 0 when no party is active. Saving
        /// is attempted whenever the progress produces evidence.
        /// </summary>
        void SampleCrossing(float seconds)
        {
            var party=HavenJourneyPartyController.Active;

            crossing.ObserveOnBank(
                DradeRaSave.HavenOccasionsStateKey,
                DradeRaSave.ActiveSlotIndex,
                party?party.State.ParticipantMask:0,
                DradeRa.Atmosphere
                    .FantasyDayNightController.Active
                    .CalendarDate.TotalDays,
                player.position,
                gale.transform.position,
                CrossingCompany(),
                OnTrunk(player),
                OnTrunk(gale.transform),
                seconds,
                OnReceivingBank()
            );

            // A failed crossing is dropped without saving.
            if(crossing.Failed)
            {
                crossing=null;
                return;
            }

            // Non-null evidence means the progress has finished.
            var evidence=crossing.Evidence();

            if(
                evidence!=null&&
                HavenOccasionController.Active
                    .RecordCloudfernCrossing(
                        DradeRa.Atmosphere
                            .FantasyDayNightController.Active
                            .CalendarDate.TotalDays,
                        crossingCompany,
                        evidence
                    )
            ){
                DradeRa.Missions
                    .MissionTimelineController
                    .NotifyMissionCompleted(CrossingId);
                gale.GetComponent<
                    DradeRa.Creatures.Dragonettes
                    .DragonetteSocialActivityPresentation
                >()?.ShowOccasionResponse(
                    "Both paws on the other bank. We crossed and " +
                    "waited for each other.",6f);
                // The crossing is cleared only on an accepted save. If the save is refused, the
                // progress stays and the next sample tries to record again.
                crossing=null;
            }
        }

        /// <summary>
        /// Pausing or repeating a fixed step skips sampling, but the company check runs first, so a
        /// broken company cancels even while paused.
        /// </summary>
        void UpdateCrossing()
        {
            if(crossing==null)
                return;

            if(!CrossingCompany())
            {
                crossing=null;
                return;
            }

            if(
                Time.timeScale<=0f||
                Time.fixedTime<=crossingSampleTime
            )
                return;

            float d=
                Time.fixedTime-crossingSampleTime;

            crossingSampleTime=Time.fixedTime;

            SampleCrossing(d);
        }

        /// <summary>
        /// Also drops the trunk and ground colliders so the next start searches the scene again.
        /// </summary>
        void CancelCrossing()
        {
            crossing=null;
            crossingTrunk=null;
            crossingGround=null;
        }

        /// <summary>
        /// Shown within 65 planar units of the start. The action label appears only when
        /// TryBeginCrossing's distance and company checks would pass.
        /// </summary>
        bool CrossingPrompt(
            out DradeRa.UI.GameplayHudPrompt prompt
        )
        {
            prompt=default;

            if(
                !LoadCrossingSites()||
                Planar(player.position,crossingSites.Start)>65f
            )
                return false;

            bool ready=crossing==null&&
                Time.timeScale>0f&&
                !DradeRa.Missions
                    .MissionTimelineController
                    .BlocksContextInput&&
                CrossingCompany()&&
                Planar(
                    player.position,
                    crossingSites.Start
                )<=6f&&
                Planar(
                    gale.transform.position,
                    crossingSites.Start
                )<=9f;

            prompt=new(
                "The fallen bridge",
                crossing==null
                    ? "Start at the near end with Gale. Walk across " +
                      "the fallen trunk and rest together on the far " +
                      "bank."
                    : "Keep dry footing on the trunk. Wait for Gale " +
                      "on the far bank.",
                ready ? DradeRaControls.ContextActionLabel : "",
                ready ? "Cross together" : "",138,
                new(.4f,.7f,.65f)
            );

            return true;
        }

        /// <summary>
        /// Unlocks after the rest mission is complete and the saved state records the rest.
        /// </summary>
        public bool GlideUnlocked =>
            RestUnlocked&&State.Rested&&
            DradeRa.Missions
                .MissionTimelineController
                .IsComplete(RestId);

        bool GlideRequested =>
            GlideUnlocked&&
            DradeRa.Missions
                .MissionTimelineController
                .IsAccepted(GlideId)&&
            DradeRa.Missions
                .MissionTimelineController
                .IsTracked(GlideId)&&
            !DradeRa.Missions
                .MissionTimelineController
                .IsComplete(GlideId);

        bool LoadGlideSites()
        {
            if(!glideSites)
            {
                glideSites=Resources
                    .Load<CloudfernGlideSites>(
                        "CloudfernGlideSites"
                    );
            }

            return glideSites&&glideSites.IsValid;
        }

        /// <summary>
        /// Like CrossingCompany, but allows 40 planar units between the player and Gale and does
        /// not require dry footing, since the glide happens in the air. Swimming by either actor
        /// fails the check.
        /// </summary>
        bool GlideCompany()
        {
            var party=HavenJourneyPartyController.Active;

            if(
                !GlideRequested||
                scope!=
                DradeRaSave.HavenOccasionsStateKey||
                !SceneManager.GetSceneByName(
                    "Cloudfern"
                ).isLoaded||
                !party||
                !party.OwnsCurrentSave||
                party.IsCampActivityActive||
                !party.State.Contains(HavenFriend.Gale)||
                !CloudfernState.ValidCompany(
                    party.State.ParticipantMask
                )||
                !gale.gameObject.activeInHierarchy||
                !gale.IsFollowingPlayer||
                gale.IsPerformingResidentActivity||
                gale.IsTreeTraversalActive||
                gale.HasActiveAssignment||
                Planar(
                    player.position,
                    gale.transform.position
                )>40f
            )
                return false;

            var wings=player
                .GetComponent<WowDragonController>();

            var follow=gale
                .GetComponent<FollowMyLeader>();

            if(
                wings.IsSwimming||
                follow.IsSharingSwimming
            )
                return false;

            // Precedence as in CrossingCompany: no glide yet, or the mask, slot and Gale's
            // revision are unchanged.
            return glide==null||
                party.State.ParticipantMask==
                    glideCompany&&
                DradeRaSave.ActiveSlotIndex==
                    glideSlot&&
                gale
                    .GetComponent<FollowMyLeader>()
                    .TeleportRecoveryRevision==
                    glideRevision;
        }

        /// <summary>
        /// Starts with both actors dry, the player within 5 and Gale within 9 of the start. Gale
        /// must be allowed to fly and have learned flight, and the player's flight capacity must be
        /// above zero.
        /// </summary>
        bool TryBeginGlide()
        {
            if(
                glide!=null||
                Time.timeScale<=0f||
                DradeRa.Missions
                    .MissionTimelineController
                    .BlocksContextInput||
                !LoadGlideSites()||
                !GlideCompany()||
                !Dry(player)||
                !Dry(gale.transform)||
                Planar(
                    player.position,
                    glideSites.Start
                )>5f||
                Planar(
                    gale.transform.position,
                    glideSites.Start
                )>9f||
                !gale
                    .GetComponent<FollowMyLeader>()
                    .allowFlight||
                !gale
                    .GetComponent<
                        DradeRa.Creatures.Dragonettes
                        .GaleLearningController
                    >().HasLearnedFlight||
                player
                    .GetComponent<
                        WowDragonController
                    >().FlightCapacitySeconds<=0f
            )
                return false;

            glideCompany=HavenJourneyPartyController
                .Active.State.ParticipantMask;

            glideSlot=DradeRaSave.ActiveSlotIndex;

            glideRevision=gale
                .GetComponent<FollowMyLeader>()
                .TeleportRecoveryRevision;

            // The route runs from the start to the finish and passes the two air points in order.
            // PlayerCheckpoint below 2 means the player is still working through them.
            glide=new(
                scope,
                glideSlot,
                glideCompany,
                DradeRa.Atmosphere
                    .FantasyDayNightController.Active
                    .CalendarDate.TotalDays,
                glideSites.Start,
                glideSites.Finish,
                new Vector3[]
                {
                    glideSites.AirPoint(0),
                    glideSites.AirPoint(1)
                }
            );

            glideSampleTime=Time.fixedTime;

            SampleGlide(.02f);

            return glide!=null;
        }

        /// <summary>
        /// A step counts as shared when the player flies while Gale shares flight. It counts as
        /// gliding when it is shared, vertical speed is under .6 and horizontal speed is over .2.
        /// For example, a velocity of (3,-.4,0) glides, but (3,-1,0) is descending too fast.
        /// </summary>
        void SampleGlide(float seconds)
        {
            var wings=player
                .GetComponent<WowDragonController>();

            var body=player
                .GetComponent<Rigidbody>();

            var follow=gale
                .GetComponent<FollowMyLeader>();

            bool shared=
                wings.IsFlying&&
                follow.IsSharingFlight;

            bool air=
                shared&&
                Mathf.Abs(body.linearVelocity.y)<.6f&&
                Vector3.ProjectOnPlane(
                    body.linearVelocity,
                    Vector3.up
                ).magnitude>.2f;

            // Dry footing is reported only when both are dry, which lets the progress see the
            // landing at the finish.
            glide.Observe(
                DradeRaSave.HavenOccasionsStateKey,
                DradeRaSave.ActiveSlotIndex,
                HavenJourneyPartyController.Active
                    ? HavenJourneyPartyController
                        .Active.State.ParticipantMask
                    : 0,
                DradeRa.Atmosphere
                    .FantasyDayNightController.Active
                    .CalendarDate.TotalDays,
                player.position,
                gale.transform.position,
                GlideCompany(),shared,air,
                Dry(player)&&Dry(gale.transform),
                seconds
            );

            if(glide.Failed)
            {
                glide=null;
                return;
            }

            var evidence=glide.Evidence();

            if(
                evidence!=null&&
                HavenOccasionController.Active
                    .RecordCloudfernGlide(
                        DradeRa.Atmosphere
                            .FantasyDayNightController.Active
                            .CalendarDate.TotalDays,
                        glideCompany,
                        evidence
                    )
            ){
                DradeRa.Missions
                    .MissionTimelineController
                    .NotifyMissionCompleted(GlideId);
                gale.GetComponent<
                    DradeRa.Creatures.Dragonettes
                    .DragonetteSocialActivityPresentation
                >()?.ShowOccasionResponse(
                    "You waited, followed and landed beside me. " +
                    "We found our way together.",6f);
                // Cleared only after an accepted save, as in SampleCrossing.
                glide=null;
            }
        }

        /// <summary>
        /// Same sampling rhythm as UpdateCrossing: company first, then skip when paused or when no
        /// new fixed step has run.
        /// </summary>
        void UpdateGlide()
        {
            if(glide==null)
                return;

            if(!GlideCompany())
            {
                glide=null;
                return;
            }

            if(
                Time.timeScale<=0f||
                Time.fixedTime<=glideSampleTime
            )
                return;

            float e=
                Time.fixedTime-glideSampleTime;

            glideSampleTime=Time.fixedTime;

            SampleGlide(e);
        }

        void CancelGlide()
        {
            glide=null;
        }

        bool GlidePrompt(
            out DradeRa.UI.GameplayHudPrompt prompt
        )
        {
            prompt=default;

            if(!LoadGlideSites())
                return false;

            bool ready=glide==null&&
                Time.timeScale>0f&&
                !DradeRa.Missions
                    .MissionTimelineController
                    .BlocksContextInput&&
                GlideCompany()&&
                Dry(player)&&
                Dry(gale.transform)&&
                Planar(
                    player.position,
                    glideSites.Start
                )<=5f&&
                Planar(
                    gale.transform.position,
                    glideSites.Start
                )<=9f;

            // The detail follows the route: not started, still passing the two air points, then
            // landing at the finish beside Gale.
            string detail=glide==null
                ? "Begin beside Gale at the rest, then use your " +
                  "normal take-off, ascent and flight controls."
                : glide.PlayerCheckpoint<2
                    ? "Climb clear of the fern crowns. Follow the " +
                      "marked upper route and glide level together."
                    : "Descend onto the marked perch and wait for " +
                      "Gale to land beside you.";

            prompt=new(
                "Follow when you are ready",
                detail,
                ready ? DradeRaControls.ContextActionLabel : "",
                ready ? "Follow the upper route" : "",140,
                new(.4f,.7f,.65f)
            );

            return true;

        }

        /// <summary>
        /// Loads and validates once, then caches the result, including a failure. The check against
        /// guideSites on return also catches an asset destroyed since the load.
        /// </summary>
        bool LoadGuideSites()
        {
            if(!guideSitesChecked)
            {
                guideSites=Resources
                    .Load<CloudfernGuideSites>(
                        "CloudfernGuideSites"
                    );

                guideSitesValid=
                    guideSites&&guideSites.IsValid;

                guideSitesChecked=true;
            }

            return guideSitesValid&&guideSites;
        }

        /// <summary>
        /// Unlocks after the arrival mission is complete and the saved state records the arrival.
        /// </summary>
        public bool GuideUnlocked =>
            ArrivalUnlocked&&
            State.Arrived&&
            DradeRa.Missions
                .MissionTimelineController
                .IsComplete(ArrivalId);

        bool GuideRequested =>
            GuideUnlocked&&
            DradeRa.Missions
                .MissionTimelineController
                .IsAccepted(GuideId)&&
            DradeRa.Missions
                .MissionTimelineController
                .IsTracked(GuideId)&&
            !DradeRa.Missions
                .MissionTimelineController
                .IsComplete(GuideId);

        /// <summary>
        /// Whether the player is watching Gale from the launch. The player must be dry within 10
        /// planar units of the launch, with a valid party. A point 1.5 units above Gale must sit in
        /// front of the main camera, inside the viewport's inner 96 percent, with no solid blocker
        /// on the line to it.
        /// </summary>
        bool GuideWatching()
        {
            if(
                !GuideRequested||
                scope!=
                DradeRaSave.HavenOccasionsStateKey||
                !SceneManager.GetSceneByName(
                    "Cloudfern"
                ).isLoaded||
                !Camera.main||
                !gale.gameObject.activeInHierarchy||
                !guideSitesValid||
                !guideSites||
                !Dry(player)||
                Planar(
                    player.position,
                    guideSites.Launch
                )>10f
            )
                return false;

            var party=HavenJourneyPartyController.Active;

            if(
                !party||!party.OwnsCurrentSave||
                party.IsCampActivityActive||
                !party.State.Contains(
                    HavenFriend.Gale
                )||
                !CloudfernState.ValidCompany(
                    party.State.ParticipantMask
                )
            )
                return false;

            // While observing, a change of mask, save slot or Gale's development stage ends the
            // watching.
            if(
                observation!=null&&(
                    party.State.ParticipantMask!=
                        guideCompany||
                    DradeRaSave.ActiveSlotIndex!=
                        guideSlot||
                    gale
                        .GetComponent<
                            DradeRa.Creatures.Dragonettes
                            .DragonetteStageResolver>()
                        .CurrentStage!= guideStage
                )
            )
                return false;

            var target=
                gale.transform.position+
                Vector3.up*1.5f;

            var view=Camera.main
                .WorldToViewportPoint(target);

            // z at or below zero means the point is behind the camera. The .02 margins keep Gale
            // away from the screen edges.
            if(
                view.z<=0f||
                view.x<.02f||view.x>.98f||
                view.y<.02f||view.y>.98f
            )
                return false;

            var toward=
                target-Camera.main.transform.position;

            int count=
                Physics.RaycastNonAlloc(
                    Camera.main.transform.position,
                    toward.normalized,
                    guideSightHits,
                    toward.magnitude,
                    ~0,
                    QueryTriggerInteraction.Ignore
                );

            // A full buffer may have dropped further hits, so sight is treated as blocked rather
            // than assumed clear.
            if(
                count==
                guideSightHits.Length
            )
                return false;

            // Character colliders and local water surfaces do not block sight. Any other hit does.
            for(int i=0;i<count;i++)
            {
                var hit=guideSightHits[i];

                if(
                    !CharacterCollisionPolicy
                        .IsCharacterCollider(
                            hit.collider
                        )
                    &&
                    !hit.collider
                        .GetComponentInParent<
                            DradeRa.Water
                            .LocalWaterSurface
                        >()
                )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Adds to watching: unpaused, not input-blocked, Gale following and free, dry within 9 of
        /// the launch, at least Adolescent, and both allowed to fly and trained in flight.
        /// </summary>
        bool GuideReady()
        {
            return GuideWatching()&&
                Time.timeScale>0f&&
                !DradeRa.Missions
                    .MissionTimelineController
                    .BlocksContextInput&&
                gale.IsFollowingPlayer&&
                !gale.IsPerformingResidentActivity&&
                !gale.IsTreeTraversalActive&&
                !gale.HasActiveAssignment&&
                Planar(
                    gale.transform.position,
                    guideSites.Launch
                )<=9f&&
                Dry(gale.transform)&&
                gale
                    .GetComponent<
                        DradeRa.Creatures.Dragonettes
                        .DragonetteStageResolver
                    >().CurrentStage>=
                        DradeRa.Creatures.Dragonettes
                            .DragonetteDevelopmentStage.Adolescent&&
                gale
                    .GetComponent<FollowMyLeader>()
                    .allowFlight&&
                gale
                    .GetComponent<
                        DradeRa.Creatures.Dragonettes
                        .GaleLearningController
                    >().HasLearnedFlight;
        }

        /// <summary>
        /// Starts the demonstration. The observation is created before the route starts because the
        /// route's keep-going callback reads it.
        /// </summary>
        bool TryBeginGuide()
        {
            if(
                observation!=null||
                Time.timeScale<=0f||
                DradeRa.Missions
                    .MissionTimelineController
                    .BlocksContextInput
            )
                return false;

            if(!LoadGuideSites())
                return false;

            if(!GuideReady())
                return false;

            // Gale's supported ground, found with a .35 search, anchors the route through
            // FromSupportedLaunch. Without it the demonstration cannot start.
            if(
                !gale.TryGetActivityGround(
                    gale.transform.position,
                    out var ground,
                    .35f
                )
            )
                return false;

            var party=HavenJourneyPartyController.Active;

            guideCompany=party.State.ParticipantMask;

            guideSlot=DradeRaSave.ActiveSlotIndex;

            guideStage=gale
                .GetComponent<
                    DradeRa.Creatures.Dragonettes
                    .DragonetteStageResolver
                >().CurrentStage;

            observation=new(
                scope,
                guideSlot,
                guideCompany,
                DradeRa.Atmosphere
                    .FantasyDayNightController.Active
                    .CalendarDate.TotalDays
            );

            demonstration=gale
                .GetComponent<HavenGaleThankYouFlight>();

            if(!demonstration)
            {
                demonstration=gale.gameObject
                    .AddComponent<
                        HavenGaleThankYouFlight
                    >();
            }

            // The callback stays true only while the observation exists, has not failed and
            // GuideWatching still holds, so the route can react when the player looks away or
            // leaves.
            if(
                !demonstration.TryBeginGuideRoute(
                    HavenOccasionController.Active,
                    this,
                    guideSites.FromSupportedLaunch(
                        ground
                    ),
                    () =>
                        observation!=null&&
                        !observation.Failed&&
                        GuideWatching()
                )
            ){
                // A refused route leaves no observation behind, so the player can try again.
                observation=null;
                return false;
            }

            gale.GetComponent<
                DradeRa.Creatures.Dragonettes
                .DragonetteSocialActivityPresentation
            >()?.ShowOccasionResponse(
                "Stay on the ledge and watch the sheltered way. " +
                "I'll come back to you.",
                6f
            );

            return true;
        }

        /// <summary>
        /// Unlike the other missions, the guide advances on frame time capped at .1 seconds per
        /// frame. A 0.25-second hitch therefore counts as .1.
        /// </summary>
        void UpdateGuide()
        {
            if(
                observation==null||
                Time.timeScale<=0f
            )
                return;

            // GuideWatching is reported every frame so the observation can total how long the
            // player kept Gale in view.
            observation.Observe(
                DradeRaSave.HavenOccasionsStateKey,
                DradeRaSave.ActiveSlotIndex,
                HavenJourneyPartyController.Active
                    ? HavenJourneyPartyController
                        .Active.State.ParticipantMask
                    : 0,
                DradeRa.Atmosphere
                    .FantasyDayNightController.Active
                    .CalendarDate.TotalDays,
                GuideWatching(),
                Mathf.Min(
                    Time.deltaTime,
                    .1f
                )
            );

            // While Gale is still flying the route, only failure matters: a failed observation
            // asks Gale to come back.
            if(demonstration.IsFlyingRoute)
            {
                if(observation.Failed)
                    demonstration.RequestReturn();
                return;
            }

            // After the flight, the observation's evidence is combined with the route's own guide
            // evidence.
            var evidence=observation.Evidence(
                demonstration.GuideEvidence
            );

            // The guide is saved only if the route succeeded, evidence exists, Gale has landed dry
            // and the save accepts it.
            if(
                demonstration.Succeeded&&
                evidence!=null&&
                Dry(gale.transform)&&
                HavenOccasionController.Active
                    .RecordCloudfernGuide(
                        DradeRa.Atmosphere
                            .FantasyDayNightController.Active
                            .CalendarDate.TotalDays,
                        guideCompany,
                        evidence
                    )
            ){
                DradeRa.Missions
                    .MissionTimelineController
                    .NotifyMissionCompleted(GuideId);
                gale.GetComponent<
                    DradeRa.Creatures.Dragonettes
                    .DragonetteSocialActivityPresentation
                >()?.ShowOccasionResponse(
                    "We listened before leaping. Now we know " +
                    "where the wind gives us room.",6f);
            }

            // The observation ends once the route is no longer flying, whether or not anything was
            // saved.
            observation=null;
        }

        /// <summary>
        /// Asks Gale to return only when a route is actually in flight for a live observation.
        /// </summary>
        void CancelGuide()
        {
            if(
                observation!=null&&
                demonstration&&
                demonstration.IsFlyingRoute
            )
                demonstration.RequestReturn();

            observation=null;
        }

        /// <summary>
        /// Shown within 35 planar units of the launch. The detail distinguishes waiting for Gale's
        /// return from keeping her in view.
        /// </summary>
        bool GuidePrompt(
            out DradeRa.UI.GameplayHudPrompt prompt
        )
        {
            prompt=default;

            if(!LoadGuideSites()||
                Planar(player.position,guideSites.Launch)>35f)
                return false;

            bool ready=observation==null&&
                GuideReady();

            string detail=observation!=null
                ? demonstration.IsReturning
                    ? "Wait for Gale's safe return, then try " +
                      "together again."
                    : "Keep Gale in view while you remain on " +
                      "the dry ledge."
                : "Stand on the lower canopy ledge with Gale and " +
                  "look toward her. Keep watching until she returns.";

            prompt=new(
                "Listen before leaping",
                detail,
                ready
                    ? DradeRaControls.ContextActionLabel
                    : "",
                ready
                    ? "Watch Gale's sheltered route"
                    : "",137,
                new(.4f,.7f,.65f)
            );

            return true;

        }

        /// <summary>
        /// Progress fraction of the ribbon fit, or 0 when no fit runs.
        /// </summary>
        public float RibbonWorkFraction
            => homeFit?.Fraction??0f;

        /// <summary>
        /// Unlocks after the perch mission is complete and the saved state records the restored
        /// perch.
        /// </summary>
        public bool HomeUnlocked =>
            PerchUnlocked&&State.PerchRestored&&
            DradeRa.Missions
                .MissionTimelineController
                .IsComplete(PerchId);

        bool HomeRequested =>
            HomeUnlocked&&
            DradeRa.Missions
                .MissionTimelineController
                .IsAccepted(HomeId)&&
            DradeRa.Missions
                .MissionTimelineController
                .IsTracked(HomeId)&&
            !DradeRa.Missions
                .MissionTimelineController
                .IsComplete(HomeId);

        bool LoadHomeSites()
        {
            if(!homeSites)
                homeSites=Resources.Load<CloudfernHomeSites>("CloudfernHomeSites");

            return homeSites&&homeSites.IsValid;
        }

        /// <summary>
        /// True when the actor is within radius of any segment of the home ground approach,
        /// measured horizontally. It applies only while the home mission is requested, the ribbon
        /// is fitted and no practice runs. Each point is projected onto its segment and clamped to
        /// the segment's ends.
        /// </summary>
        public bool IsNearHomePracticeApproach(
            Transform actor,float radius
        ){
            if(
                !actor||!HomeRequested||!State.RibbonFitted||
                homePractice!=null||!LoadHomeSites()
            )
                return false;

            var points=homeSites.GroundApproach;

            for(int i=1;i<points.Length;i++)
            {
                var from=points[i-1];
                var direction=Vector3.ProjectOnPlane(
                    points[i]-from,Vector3.up
                );

                // Divides by the squared segment length, floored at .001 so repeated points do not
                // divide by zero. For example, segment (0,0,0)→(10,0,0) and actor (4,5,3) give
                // along .4, closest point (4,0,0) and a planar distance of 3.
                float along=Mathf.Clamp01(
                    Vector3.Dot(
                        Vector3.ProjectOnPlane(
                            actor.position-from,Vector3.up
                        ),
                        direction
                    )/Mathf.Max(.001f,direction.sqrMagnitude)
                );

                if(Planar(
                    actor.position,
                    from+direction*along
                )<=radius)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Calendar day used by the home and welcome phases.
        /// </summary>
        int HomeDay
            => DradeRa.Atmosphere
                .FantasyDayNightController
                .Active.CalendarDate.TotalDays;

        /// <summary>
        /// Company check for the home phases. When held is true, Gale must be in a resident
        /// activity, as during the ribbon fit. Every other friend, and Gale when not held, must be
        /// following and not in a resident activity. All friends must be active, free and within 40
        /// units of the player.
        /// </summary>
        bool HomeCompany(bool held=false)
        {
            var party=HavenJourneyPartyController.Active;

            if(
                !HomeRequested||
                scope!=
                DradeRaSave.HavenOccasionsStateKey||
                !HavenOccasionController.Active.OwnsCurrentSave||
                !party||
                !party.OwnsCurrentSave||
                party.IsCampActivityActive||
                !CloudfernState.ValidCompany(
                    party.State.ParticipantMask
                )
            )
                return false;

            var friends=party.State.Companions
                .Select(n =>
                    HavenOccasionController.Active
                        .FindCommunityFriend(n)
                        ?.GetComponent<
                            DradeRa.Creatures.Dragonettes
                            .DragonetteRecoveryController
                        >()
                )
                .ToArray();

            if(
                friends.Any(f =>
                    !f||
                    !f.gameObject.activeInHierarchy||
                    f.IsTreeTraversalActive||
                    f.HasActiveAssignment||
                    Planar(
                        f.transform.position,
                        player.position
                    )>40f||
                    (held&&f==gale
                        ? !f.IsPerformingResidentActivity
                        : !f.IsFollowingPlayer||
                            f.IsPerformingResidentActivity
                    )
                )
            )
                return false;

            // Any running phase locks the company to the captured mask, slot, friend order and
            // teleport revisions.
            bool current=homeReturn!=null||
                homeFit!=null||homePractice!=null;

            if(current)
            {
                return
                    party.State.ParticipantMask==
                        homeCompany&&
                    DradeRaSave.ActiveSlotIndex==
                        homeSlot&&
                    friends.SequenceEqual(
                        homeFriends
                    )&&
                    friends.Select((f,i) =>
                        f.GetComponent<FollowMyLeader>()
                            .TeleportRecoveryRevision==
                        homeRevisions[i]
                    ).All(v => v);
            }

            // Refreshed only while idle, so CaptureHomeContext right after a successful call
            // records these friends.
            homeFriends.Clear();
            homeFriends.AddRange(friends);

            return true;
        }

        /// <summary>
        /// Captures mask, slot, revisions and sample time. It must follow a HomeCompany call that
        /// refreshed homeFriends, because revisions are read from that list by index.
        /// </summary>
        void CaptureHomeContext()
        {
            var party=HavenJourneyPartyController.Active;

            homeCompany=
                party.State.ParticipantMask;

            homeSlot=DradeRaSave.ActiveSlotIndex;

            homeRevisions=homeFriends.Select(
                f => f.GetComponent<FollowMyLeader>()
                    .TeleportRecoveryRevision
            ).ToArray();

            homeSampleTime=Time.fixedTime;
        }

        /// <summary>
        /// The context action picks the home phase from saved flags: return to Haven until
        /// HomeReturned, then ribbon fitting until RibbonFitted, then flight practice. Each phase
        /// needs no other home phase running and a valid company.
        /// </summary>
        bool TryHomeInteract()
        {
            if(
                Time.timeScale<=0f||
                DradeRa.Missions
                    .MissionTimelineController
                    .BlocksContextInput||
                homeReturn!=null||
                homeFit!=null||
                homePractice!=null||
                !LoadHomeSites()||
                !HomeCompany()
            )
                return false;

            // Return phase: the player must be dry within 6 and each friend dry within 9 of the
            // departure point.
            if(!State.HomeReturned)
            {
                if(
                    !Dry(player)||
                    Planar(
                        player.position,
                        homeSites.Departure
                    )>6f||
                    homeFriends.Any(f =>
                        !Dry(f.transform)||
                        Planar(
                            f.transform.position,
                            homeSites.Departure
                        )>9f
                    )
                )
                    return false;

                CaptureHomeContext();

                homeReturn=new(
                    scope,
                    HomeDay,
                    homeCompany,
                    homeSites.Departure,
                    homeSites.Home
                );

                // A first .02-second sample seeds the progress. If it already fails, CancelHome
                // clears it and the return value reports false.
                SampleHomeReturn(.02f);

                return homeReturn!=null;
            }

            // Ribbon phase: needs the ribbon presentation, with the player dry within 5 and Gale
            // dry within 9 of the home point.
            if(!State.RibbonFitted)
            {
                if(
                    !CloudfernHomeRibbonPresentation.Active||
                    !Dry(player)||
                    !Dry(gale.transform)||
                    Planar(
                        player.position,
                        homeSites.Home
                    )>5f||
                    Planar(
                        gale.transform.position,
                        homeSites.Home
                    )>9f
                )
                    return false;

                CaptureHomeContext();

                // Gale must accept a journey activity held by this component. If she refuses, no
                // progress is created, so the captured context is simply left for the next start
                // to overwrite.
                if(
                    !gale.TryBeginJourneyActivity(
                        this,gale.transform
                    )
                )
                    return false;

                // Set before the progress exists so later company checks use held mode and
                // CancelHome releases Gale.
                homeGaleHeld=true;

                homeFit=new(
                    scope,
                    homeSlot,
                    homeCompany,
                    HomeDay
                );

                return true;
            }

            // Practice phase: dry within 5 and 9 of the practice launch, Gale allowed to fly and
            // trained in flight, and the player with flight capacity left.
            if(
                !Dry(player)||!Dry(gale.transform)||
                Planar(
                    player.position,
                    homeSites.PracticeLaunch
                )>5f||
                Planar(
                    gale.transform.position,
                    homeSites.PracticeLaunch
                )>9f||
                !gale
                    .GetComponent<FollowMyLeader>()
                    .allowFlight||
                !gale
                    .GetComponent<
                        DradeRa.Creatures.Dragonettes
                        .GaleLearningController
                    >().HasLearnedFlight||
                player
                    .GetComponent<
                        WowDragonController
                    >().FlightCapacitySeconds<=0f
            )
                return false;

            CaptureHomeContext();

            homePractice=new(
                scope,
                homeSlot,
                homeCompany,
                HomeDay,
                homeSites.PracticeLaunch,
                homeSites.Home,
                new[]
                {
                    homeSites.AirPoint(0),
                    homeSites.AirPoint(1)
                }
            );

            SampleHomePractice(.02f);

            return homePractice!=null;
        }

        /// <summary>
        /// Samples the group's return to Haven with the same actor layout as the arrival: player
        /// first, then the captured friends. After four settled seconds it saves the return and
        /// clears the phase either way.
        /// </summary>
        void SampleHomeReturn(float elapsed)
        {
            var actors=homeFriends
                .Select(f => f.transform)
                .Prepend(player)
                .ToArray();

            var wings=player
                .GetComponent<WowDragonController>();

            var flying=homeFriends
                .Select(f =>
                {
                    var follow=f
                        .GetComponent<FollowMyLeader>();

                    return
                        follow.IsSharingFlight||
                        follow.IsSharingSwimming;
                })
                .Prepend(wings.IsFlying||wings.IsSwimming)
                .ToArray();

            homeReturn.Observe(
                DradeRaSave.HavenOccasionsStateKey,
                HomeDay,
                HavenJourneyPartyController.Active
                    .State.ParticipantMask,
                actors.Select(a => a.position).ToArray(),
                flying,
                actors.Select(Dry).ToArray(),
                HomeCompany(),elapsed
            );

            if(homeReturn.Failed)
            {
                CancelHome();
                return;
            }

            if(!homeReturn.Complete)
            {
                homeRestSince=-1f;
                return;
            }

            if(homeRestSince<0f)
                homeRestSince=Time.time;

            if(Time.time-homeRestSince<4f)
                return;

            // Saving the return does not complete the home mission, which is notified only after
            // practice. CancelHome clears the phase whether or not the save accepted it.
            if(
                HavenOccasionController.Active
                    .RecordCloudfernHomeReturn(
                        HomeDay,homeCompany,
                        homeReturn.Evidence()
                    )
            )
            {
                gale.GetComponent<
                    DradeRa.Creatures.Dragonettes
                    .DragonetteSocialActivityPresentation
                >()?.ShowOccasionResponse(
                    "Home together. Let’s bring the wind we noticed to " +
                    "our viewpoint.",
                    6f
                );
            }

            CancelHome();
        }

        /// <summary>
        /// Same gliding test as SampleGlide. The company flag here also fails when either actor is
        /// swimming, since HomeCompany does not check that.
        /// </summary>
        void SampleHomePractice(float elapsed)
        {
            var wings=player
                .GetComponent<WowDragonController>();

            var body=player
                .GetComponent<Rigidbody>();

            var follow=gale
                .GetComponent<FollowMyLeader>();

            bool shared=
                wings.IsFlying&&
                follow.IsSharingFlight;

            bool air=
                shared&&
                Mathf.Abs(body.linearVelocity.y)<.6f&&
                Vector3.ProjectOnPlane(
                    body.linearVelocity,
                    Vector3.up
                ).magnitude>.2f;

            homePractice.Observe(
                DradeRaSave.HavenOccasionsStateKey,
                DradeRaSave.ActiveSlotIndex,
                HavenJourneyPartyController
                    .Active.State.ParticipantMask,
                HomeDay,player.position,
                gale.transform.position,
                HomeCompany()&&
                    !wings.IsSwimming&&
                    !follow.IsSharingSwimming,
                shared,air,
                Dry(player)&&Dry(gale.transform),
                elapsed
            );

            if(homePractice.Failed)
            {
                CancelHome();
                return;
            }

            var evidence=homePractice.Evidence();

            if(
                evidence!=null&&
                HavenOccasionController.Active
                    .RecordCloudfernHomePractice(
                        HomeDay,homeCompany,
                        evidence
                    )
            )
            {
                // Only the practice phase completes the home mission.
                DradeRa.Missions
                    .MissionTimelineController
                    .NotifyMissionCompleted(HomeId);

                gale.GetComponent<
                    DradeRa.Creatures.Dragonettes
                    .DragonetteSocialActivityPresentation
                >()?.ShowOccasionResponse(
                    "We brought a little of Cloudfern home, and " +
                    "practised with room to return.",
                    6f
                );

                CancelHome();
            }
        }

        /// <summary>
        /// Drives whichever home phase runs. Pausing returns before the company check, so a pause
        /// never cancels. The company check uses held mode while Gale is held for the ribbon.
        /// </summary>
        void UpdateHome()
        {
            if(
                homeReturn==null&&
                homeFit==null&&
                homePractice==null
            )
                return;

            if(Time.timeScale<=0f)
                return;

            if(!HomeCompany(homeGaleHeld))
            {
                CancelHome();
                return;
            }

            if(Time.fixedTime<=homeSampleTime)
                return;

            float e=Time.fixedTime-homeSampleTime;

            homeSampleTime=Time.fixedTime;

            // Only one phase runs at a time, so the first non-null progress decides. The ribbon
            // fit is the remaining case.
            if(homeReturn!=null)
            {
                SampleHomeReturn(e);
                return;
            }

            if(homePractice!=null)
            {
                SampleHomePractice(e);
                return;
            }

            // The ribbon counts as posed only while both are dry near home and Gale keeps holding
            // her activity at the ribbon point.
            bool posed=
                Dry(player)&&
                Dry(gale.transform)&&
                Planar(
                    player.position,
                    homeSites.Home
                )<=5f&&
                Planar(
                    gale.transform.position,
                    homeSites.Home
                )<=9f&&
                gale.HoldWithinResidentActivity(
                    this,
                    homeSites.Ribbon
                );

            homeFit.Observe(
                DradeRaSave.HavenOccasionsStateKey,
                DradeRaSave.ActiveSlotIndex,
                HavenJourneyPartyController
                    .Active.State.ParticipantMask,
                HomeDay,posed,
                player.position,
                gale.transform.position,
                e
            );

            if(homeFit.Failed)
            {
                CancelHome();
                return;
            }

            var evidence=homeFit.Evidence();

            // Saving the ribbon ends the fit. A refused save keeps the fit running and retries on
            // the next step.
            if(
                evidence!=null&&
                HavenOccasionController.Active
                    .RecordCloudfernRibbon(
                        HomeDay,homeCompany,
                        evidence
                    )
            ){
                CancelHome();
            }
        }

        /// <summary>
        /// Releases Gale if she was held for the ribbon. The flag passed to EndJourneyActivity is
        /// true only when the save scope is unchanged, the party owns the save and Gale is still in
        /// it. Then it clears every home phase and its captured context.
        /// </summary>
        void CancelHome()
        {
            var party=HavenJourneyPartyController.Active;

            if(homeGaleHeld&&gale)
            {
                gale.EndJourneyActivity(
                    this,
                    scope==DradeRaSave
                        .HavenOccasionsStateKey&&
                    party&&party.OwnsCurrentSave&&
                    party.State.Contains(
                        HavenFriend.Gale
                    )
                );
            }

            homeGaleHeld=false;
            homeReturn=null;
            homeFit=null;
            homePractice=null;
            homeFriends.Clear();
            homeRevisions=null;
            homeRestSince=-1f;
        }

        /// <summary>
        /// The prompt target and label follow the same phase order as TryHomeInteract.
        /// </summary>
        bool HomePrompt(
            out DradeRa.UI.GameplayHudPrompt prompt
        )
        {
            prompt=default;

            if(!LoadHomeSites())
                return false;

            bool working=
                homeReturn!=null||
                homeFit!=null||
                homePractice!=null;

            Vector3 target=!State.HomeReturned
                ? homeSites.Departure
                : !State.RibbonFitted
                    ? homeSites.Home
                    : homeSites.PracticeLaunch;

            // HomeCompany refreshes homeFriends while idle, so the friend distance check uses the
            // current party. The player must be within 5 and friends within 9 of the phase target.
            bool ready=!working&&
                Time.timeScale>0f&&
                !DradeRa.Missions
                    .MissionTimelineController
                    .BlocksContextInput&&
                HomeCompany()&&
                Dry(player)&&Dry(gale.transform)&&
                Planar(player.position,target)<=5f&&
                homeFriends.All(f =>
                    Planar(
                        f.transform.position,
                        target
                    )<=9f
                );

            // The detail is nested by phase, then by whether that phase is running.
            string detail=!State.HomeReturned
                ? homeReturn!=null
                    ? "Return to Haven with Gale, using your existing " +
                      "travel lessons. Wait for company and settle " +
                      "together at the viewpoint."
                    : "Begin the journey home with Gale beside the " +
                      "restored Cloudfern perch."
                : State.RibbonFitted
                    ? homePractice!=null
                        ? "Glide through the marked practice points, " +
                          "then land and settle beside the ribbon."
                        : "Follow the sheltered ground approach on the " +
                          "compass with Gale. Use your existing flight " +
                          "controls and return to the viewpoint."
                    : homeFit!=null
                        ? "Stay together while Gale fits the wind ribbon " +
                          "at our viewpoint."
                        : "Fit the wind ribbon together at the existing " +
                          "Haven viewpoint.";

            prompt=new(
                "The ribbon at home",
                detail,
                ready
                    ? DradeRaControls.ContextActionLabel
                    : "",
                ready
                    ? !State.HomeReturned
                        ? "Begin the return home"
                        : !State.RibbonFitted
                            ? "Fit the ribbon together"
                            : "Practise with Gale"
                    : "",143,
                new(.4f,.7f,.65f)
            );

            return true;
        }

        /// <summary>
        /// Unlocks after the glide mission is complete and the saved state records the glide.
        /// </summary>
        public bool LoopUnlocked =>
            GlideUnlocked&&State.Glided&&
            DradeRa.Missions
                .MissionTimelineController
                .IsComplete(GlideId);

        bool LoopRequested =>
            LoopUnlocked&&
            DradeRa.Missions
                .MissionTimelineController
                .IsAccepted(LoopId)&&
            DradeRa.Missions
                .MissionTimelineController
                .IsTracked(LoopId)&&
            !DradeRa.Missions
                .MissionTimelineController
                .IsComplete(LoopId);

        bool LoadLoopSites()
        {
            if(!loopSites)
            {
                loopSites=Resources
                    .Load<CloudfernLoopSites>(
                        "CloudfernLoopSites"
                    );
            }

            return loopSites&&loopSites.IsValid;
        }

        /// <summary>
        /// Company check for the loop. Gale and Blaze must both be in a valid party, following,
        /// free, dry and within 20 planar units of a dry player. While running, the mask, slot and
        /// both revisions must be unchanged.
        /// </summary>
        bool LoopCompany()
        {
            var party=HavenJourneyPartyController.Active;

            if(
                !LoopRequested||
                scope!=
                DradeRaSave.HavenOccasionsStateKey||
                !SceneManager.GetSceneByName(
                    "Cloudfern"
                ).isLoaded||
                !party||
                !party.OwnsCurrentSave||
                party.IsCampActivityActive||
                !party.State.Contains(
                    HavenFriend.Gale
                )||
                !party.State.Contains(
                    HavenFriend.Blaze
                )||
                !CloudfernState.ValidCompany(
                    party.State.ParticipantMask
                )||
                !gale.gameObject.activeInHierarchy||
                !gale.IsFollowingPlayer||
                gale.IsPerformingResidentActivity||
                gale.IsTreeTraversalActive||
                gale.HasActiveAssignment||
                !loopBlaze||
                !loopBlaze.gameObject.activeInHierarchy||
                !loopBlaze.IsFollowingPlayer||
                loopBlaze.IsPerformingResidentActivity||
                loopBlaze.IsTreeTraversalActive||
                loopBlaze.HasActiveAssignment||
                Planar(
                    player.position,
                    gale.transform.position
                )>20f||
                Planar(
                    player.position,
                    loopBlaze.transform.position
                )>20f||
                !Dry(player)||
                !Dry(gale.transform)||
                !Dry(loopBlaze.transform)
            )
                return false;

            return loop==null||
                party.State.ParticipantMask==
                    loopCompany&&
                DradeRaSave.ActiveSlotIndex==
                    loopSlot&&
                gale
                    .GetComponent<FollowMyLeader>()
                    .TeleportRecoveryRevision==
                    galeLoopRevision&&
                loopBlaze
                    .GetComponent<FollowMyLeader>()
                    .TeleportRecoveryRevision==
                    blazeLoopRevision;
        }

        /// <summary>
        /// Blaze is resolved before LoopCompany runs, since that check needs loopBlaze. Start
        /// distances are 5 for the player and 9 for each friend.
        /// </summary>
        bool TryBeginLoop()
        {
            if(
                loop!=null||
                Time.timeScale<=0f||
                DradeRa.Missions
                    .MissionTimelineController
                    .BlocksContextInput||
                !LoadLoopSites()
            )
                return false;

            loopBlaze=HavenOccasionController.Active
                .FindCommunityFriend(HavenFriend.Blaze)
                ?.GetComponent<DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>();

            if(
                !LoopCompany()||
                Planar(
                    player.position,
                    loopSites.Start
                )>5f||
                Planar(
                    gale.transform.position,
                    loopSites.Start
                )>9f||
                Planar(
                    loopBlaze.transform.position,
                    loopSites.Start
                )>9f
            )
                return false;

            loopCompany=
                HavenJourneyPartyController.Active
                    .State.ParticipantMask;

            loopSlot=
                DradeRaSave.ActiveSlotIndex;

            galeLoopRevision=gale
                .GetComponent<FollowMyLeader>()
                .TeleportRecoveryRevision;

            blazeLoopRevision=loopBlaze
                .GetComponent<FollowMyLeader>()
                .TeleportRecoveryRevision;

            // Checkpoints(false) and Checkpoints(true) supply the two checkpoint lists the
            // progress takes, in that order. The route runs between the start and the rest point.
            loop=new(
                scope,
                loopSlot,
                loopCompany,
                DradeRa.Atmosphere
                    .FantasyDayNightController.Active
                    .CalendarDate.TotalDays,
                loopSites.Start,
                loopSites.Rest,
                loopSites.Checkpoints(false),
                loopSites.Checkpoints(true)
            );

            loopSampleTime=Time.fixedTime;

            SampleLoop(.02f);

            return loop!=null;
        }

        /// <summary>
        /// Feeds one step with all three positions and the live company result. A failure drops the
        /// loop, and accepted evidence completes it, with Blaze responding.
        /// </summary>
        void SampleLoop(float seconds)
        {
            loop.Observe(
                DradeRaSave.HavenOccasionsStateKey,
                DradeRaSave.ActiveSlotIndex,
                HavenJourneyPartyController.Active
                    ? HavenJourneyPartyController
                        .Active.State.ParticipantMask
                    : 0,
                DradeRa.Atmosphere
                    .FantasyDayNightController.Active
                    .CalendarDate.TotalDays,
                player.position,
                gale.transform.position,
                loopBlaze.transform.position,
                LoopCompany(),seconds
            );

            if(loop.Failed)
            {
                loop=null;
                return;
            }

            var evidence=loop.Evidence();

            if(
                evidence!=null&&
                HavenOccasionController.Active
                    .RecordCloudfernLoop(
                        DradeRa.Atmosphere
                            .FantasyDayNightController.Active
                            .CalendarDate.TotalDays,
                        loopCompany,
                        evidence
                    )
            ){
                DradeRa.Missions
                    .MissionTimelineController
                    .NotifyMissionCompleted(LoopId);
                loopBlaze.GetComponent<
                    DradeRa.Creatures.Dragonettes
                    .DragonetteSocialActivityPresentation
                >()?.ShowOccasionResponse(
                    "Another way up, with room to stop. We can choose " +
                    "the path that suits us.",6f);
                // Cleared only after an accepted save. A refused save retries on the next sample.
                loop=null;
            }
        }

        void UpdateLoop()
        {
            if(loop==null)
                return;

            if(!LoopCompany())
            {
                loop=null;
                return;
            }

            if(
                Time.timeScale<=0f||
                Time.fixedTime<=loopSampleTime
            )
                return;

            float e=
                Time.fixedTime-loopSampleTime;

            loopSampleTime=Time.fixedTime;

            SampleLoop(e);
        }

        /// <summary>
        /// Also forgets Blaze, so the next start or prompt resolves the friend again.
        /// </summary>
        void CancelLoop()
        {
            loop=null;
            loopBlaze=null;
        }

        /// <summary>
        /// Resolves Blaze lazily so LoopCompany and the distance checks have a controller to read.
        /// </summary>
        bool LoopPrompt(
            out DradeRa.UI.GameplayHudPrompt prompt
        )
        {
            prompt=default;

            if(!LoadLoopSites())
                return false;

            if(!loopBlaze)
            {
                loopBlaze=HavenOccasionController.Active
                    .FindCommunityFriend(HavenFriend.Blaze)
                    ?.GetComponent<DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>();
            }

            bool ready=loop==null&&
                Time.timeScale>0f&&
                !DradeRa.Missions
                    .MissionTimelineController
                    .BlocksContextInput&&
                LoopCompany()&&
                Planar(
                    player.position,
                    loopSites.Start
                )<=5f&&
                Planar(
                    gale.transform.position,
                    loopSites.Start
                )<=9f&&
                Planar(
                    loopBlaze.transform.position,
                    loopSites.Start
                )<=9f;

            // Leg 0 is the climb up. Any other leg shows the return text.
            string detail=loop==null
                ? "Bring Gale and Blaze to the mid-canopy rest. Climb " +
                  "to the upper perch, then return together."
                : loop.Leg==0
                    ? "Climb the grounded path up. Pause together on " +
                      "the upper perch."
                    : "Return by the grounded path, then rest together " +
                      "on the mid-canopy ledge.";

            prompt=new(
                "Another way up",
                detail,
                ready
                    ? DradeRaControls.ContextActionLabel
                    : "",
                ready
                    ? "Explore the grounded alternative"
                    : "",141,
                new(.4f,.7f,.65f)
            );

            return true;
        }

        /// <summary>
        /// Progress fraction of the perch restoration, or 0 when none runs.
        /// </summary>
        public float PerchWorkFraction
            => perchWork?.Fraction??0f;

        /// <summary>
        /// Unlocks after the loop mission is complete and the saved state records the loop.
        /// </summary>
        public bool PerchUnlocked =>
            LoopUnlocked&&State.Looped&&
            DradeRa.Missions
                .MissionTimelineController
                .IsComplete(LoopId);

        bool PerchRequested =>
            PerchUnlocked&&
            DradeRa.Missions
                .MissionTimelineController
                .IsAccepted(PerchId)&&
            DradeRa.Missions
                .MissionTimelineController
                .IsTracked(PerchId)&&
            !DradeRa.Missions
                .MissionTimelineController
                .IsComplete(PerchId);

        bool LoadPerchSites()
        {
            if(!perchSites)
            {
                perchSites=Resources
                    .Load<CloudfernPerchSites>(
                        "CloudfernPerchSites"
                    );
            }

            return perchSites&&perchSites.IsValid;
        }

        /// <summary>
        /// Index of the first of three timbers not yet recovered, or -1 when all are. For example,
        /// with timbers 0 and 2 recovered it returns 1.
        /// </summary>
        int NextPerchTimber()
        {
            for(int i=0;i<3;i++)
            {
                if(!State.PerchTimberRecovered(i))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Context check for perch work at a point. The player must be dry within 4.5 of it. Each
        /// companion must be active, free, dry and within 12. Once all three timbers are in,
        /// everyone must also pass the presentation's work-area check. held selects between
        /// captured helpers in resident activities and free followers.
        /// </summary>
        bool PerchContext(
            Vector3 point,bool held
        ){
            var party=HavenJourneyPartyController.Active;

            // PerchCompany, rather than ValidCompany, decides whether the party's mask fits this
            // mission.
            if(
                !PerchRequested||
                scope!=
                DradeRaSave.HavenOccasionsStateKey||
                !HavenOccasionController.Active
                    .OwnsCurrentSave||
                !SceneManager.GetSceneByName(
                    "Cloudfern"
                ).isLoaded||
                !CloudfernPerchPresentation.Active||
                !LoadPerchSites()||
                !party||
                !party.OwnsCurrentSave||
                party.IsCampActivityActive||
                !CloudfernState.PerchCompany(
                    party.State.ParticipantMask
                )||
                !Dry(player)||
                Planar(
                    player.position,
                    point
                )>4.5f
            )
                return false;

            // The work-area checks apply only once the third timber is recovered, for the
            // restoration itself.
            bool presentCrownClear=
                State.PerchTimberCount==3;

            if(
                presentCrownClear&&
                !CloudfernPerchPresentation.Active
                    .KeepsWorkAreaClear(player)
            )
                return false;

            // Companions are checked in party order. A null FindCommunityFriend result fails
            // through !friend.
            foreach(var name in party.State.Companions)
            {
                var friend=HavenOccasionController.Active
                    .FindCommunityFriend(name)
                    ?.GetComponent<DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>();

                if(
                    !friend||
                    !friend.gameObject.activeInHierarchy||
                    friend.HasActiveAssignment||
                    friend.IsTreeTraversalActive||
                    !Dry(friend.transform)||
                    Planar(
                        friend.transform.position,
                        point
                    )>12f||
                    presentCrownClear&&
                    !CloudfernPerchPresentation.Active
                        .KeepsWorkAreaClear(friend.transform)||
                    (held
                        ? !perchHelpers.Contains(friend)||
                          !friend.IsPerformingResidentActivity
                        : !friend.IsFollowingPlayer||
                          friend.IsPerformingResidentActivity)
                )
                    return false;
            }

            // While restoring, the mask and slot must match, and each helper's revision must equal
            // the one captured at start.
            if(perchWork!=null)
            {
                return
                    party.State.ParticipantMask==
                        perchCompany&&
                    DradeRaSave.ActiveSlotIndex==
                        perchSlot&&
                    perchHelpers.Select((f,i) =>
                        f.GetComponent<FollowMyLeader>()
                            .TeleportRecoveryRevision==
                        perchRevisions[i]
                    ).All(v => v);
            }

            return true;
        }

        /// <summary>
        /// Before all three timbers are recovered, each interaction saves one timber directly, with
        /// no progress object. After that, it starts the restoration with every companion held.
        /// </summary>
        bool TryPerchInteract()
        {
            if(
                Time.timeScale<=0f||
                DradeRa.Missions
                    .MissionTimelineController
                    .BlocksContextInput||
                perchWork!=null||
                !LoadPerchSites()
            )
                return false;

            int timber=NextPerchTimber();

            var point=timber>=0
                ? perchSites.TimberPoint(timber)
                : perchSites.Centre;

            if(!PerchContext(point,false))
                return false;

            var party=HavenJourneyPartyController.Active;

            int mask=party.State.ParticipantMask;

            int today=DradeRa.Atmosphere
                .FantasyDayNightController.Active
                .CalendarDate.TotalDays;

            // A timber interaction returns whether the save accepted that timber index.
            if(timber>=0)
            {
                return HavenOccasionController.Active
                    .RecordCloudfernPerchTimber(
                        today,mask,timber
                    );
            }

            perchViolet=HavenOccasionController.Active
                .FindCommunityFriend(
                    HavenFriend.Violet
                )?.GetComponent<
                    DradeRa.Creatures.Dragonettes
                    .DragonetteRecoveryController
                >();

            // PerchContext has just resolved every companion, so the lookup is not null-checked
            // here. If any friend refuses the hold, CancelPerch releases the ones already added.
            foreach(var name in party.State.Companions)
            {
                var friend=HavenOccasionController.Active
                    .FindCommunityFriend(name)
                    .GetComponent<
                        DradeRa.Creatures.Dragonettes
                        .DragonetteRecoveryController
                    >();

                if(
                    !friend.TryBeginJourneyActivity(
                        this,friend.transform
                    )
                ){
                    CancelPerch();
                    return false;
                }

                perchHelpers.Add(friend);
            }

            // The context is captured only after every helper is held, so perchRevisions lines up
            // with perchHelpers.
            perchCompany=mask;
            perchSlot=
                DradeRaSave.ActiveSlotIndex;
            perchRevisions=perchHelpers.Select(
                f => f.GetComponent<FollowMyLeader>()
                    .TeleportRecoveryRevision
            ).ToArray();

            perchWork=new(
                scope,
                perchSlot,
                mask,
                today
            );

            perchSampleTime=Time.fixedTime;

            return true;
        }

        /// <summary>
        /// Samples restoration per fixed step. Helpers must stay in their resident activities and
        /// keep holding at the work point near the perch centre, or the work is cancelled.
        /// </summary>
        void UpdatePerch()
        {
            if(perchWork==null)
                return;

            if(Time.timeScale<=0f)
                return;

            if(
                !PerchContext(
                    perchSites.Centre,true
                ) ||
                perchHelpers.Any(f =>
                    !f.HoldWithinResidentActivity(
                        this,
                        perchSites.WorkPoint
                    )
                )
            ){
                CancelPerch();
                return;
            }

            if(Time.fixedTime<=perchSampleTime)
                return;

            float e=
                Time.fixedTime-perchSampleTime;

            perchSampleTime=Time.fixedTime;

            int today=DradeRa.Atmosphere
                .FantasyDayNightController.Active
                .CalendarDate.TotalDays;

            // The company flag is passed as true because PerchContext was just checked above.
            // Positions are the player's, Gale's and Violet's.
            perchWork.Observe(
                DradeRaSave.HavenOccasionsStateKey,
                DradeRaSave.ActiveSlotIndex,
                HavenJourneyPartyController
                    .Active.State.ParticipantMask,
                today,true,
                player.position,gale.transform.position,
                perchViolet.transform.position,e
            );

            if(perchWork.Failed)
            {
                CancelPerch();
                return;
            }

            var evidence=perchWork.Evidence();

            if(
                evidence!=null&&
                HavenOccasionController.Active
                    .RecordCloudfernPerch(
                        today,perchCompany,
                        evidence
                    )
            )
            {
                DradeRa.Missions
                    .MissionTimelineController
                    .NotifyMissionCompleted(
                        PerchId
                    );

                perchViolet.GetComponent<
                    DradeRa.Creatures.Dragonettes
                    .DragonetteSocialActivityPresentation
                >()?.ShowOccasionResponse(
                    "A place to pause together. We kept the living " +
                    "fern and used the fallen timber.",
                    6f
                );

                // Helpers are released only after an accepted save. A refused save keeps the work
                // running.
                CancelPerch();
            }
        }

        /// <summary>
        /// Releases each surviving helper. A helper counts as still in the party only when its
        /// display name parses as a HavenFriend the party contains and the save scope is unchanged.
        /// </summary>
        void CancelPerch()
        {
            var party=HavenJourneyPartyController.Active;

            foreach(var friend in perchHelpers)
            {
                if(!friend)
                    continue;

                friend.EndJourneyActivity(
                    this,
                    scope==DradeRaSave
                        .HavenOccasionsStateKey&&
                    party&&party.OwnsCurrentSave&&
                    Enum.TryParse(
                        friend.Identity.DisplayName,
                        out HavenFriend name
                    )&&
                    party.State.Contains(name)
                );
            }

            perchHelpers.Clear();
            perchWork=null;
            perchViolet=null;
            perchRevisions=null;
        }

        /// <summary>
        /// Targets the next timber, or the perch centre once all are recovered. The timber count
        /// appears in the detail text.
        /// </summary>
        bool PerchPrompt(
            out DradeRa.UI.GameplayHudPrompt prompt
        )
        {
            prompt=default;

            if(!LoadPerchSites())
                return false;

            int timber=NextPerchTimber();

            var point=timber>=0
                ? perchSites.TimberPoint(timber)
                : perchSites.Centre;

            bool ready=perchWork==null&&
                Time.timeScale>0f&&
                !DradeRa.Missions
                    .MissionTimelineController
                    .BlocksContextInput&&
                PerchContext(point,false);

            string detail=perchWork!=null
                ? "Stay together while Violet fits the fallen " +
                  "timbers and Gale checks the resting place."
                : timber>=0
                    ? "Recover the dry fallen timbers with Violet " +
                      "and Gale (" +
                      State.PerchTimberCount+"/3)."
                    : "Stand beside the perch with Violet and Gale " +
                      "and fit the recovered timbers together.";

            prompt=new(
                "A perch for friends",
                detail,
                ready
                    ? DradeRaControls.ContextActionLabel
                    : "",
                ready
                    ? timber>=0
                        ? "Recover fallen timber"
                        : "Restore the perch together"
                    : "",142,
                new(.4f,.7f,.65f)
            );

            return true;
        }

        /// <summary>
        /// Unlocks after the crossing mission is complete and the saved state records the crossing.
        /// </summary>
        public bool RestUnlocked =>
            CrossingUnlocked&&State.Crossed&&
            DradeRa.Missions
                .MissionTimelineController
                .IsComplete(CrossingId);

        bool RestRequested =>
            RestUnlocked&&
            DradeRa.Missions
                .MissionTimelineController
                .IsAccepted(RestId)&&
            DradeRa.Missions
                .MissionTimelineController
                .IsTracked(RestId)&&
            !DradeRa.Missions
                .MissionTimelineController
                .IsComplete(RestId);

        bool LoadRestSites()
        {
            if(!restSites)
            {
                restSites=Resources
                    .Load<CloudfernRestSites>(
                        "CloudfernRestSites"
                    );
            }

            return restSites&&restSites.IsValid;
        }

        /// <summary>
        /// Same Gale-only company rules as CrossingCompany, checked against the rest's captured
        /// mask, slot and revision.
        /// </summary>
        bool RestCompany()
        {
            var party=HavenJourneyPartyController.Active;

            if(
                !RestRequested||
                scope!=
                DradeRaSave.HavenOccasionsStateKey||
                !SceneManager.GetSceneByName(
                    "Cloudfern"
                ).isLoaded||
                !party||
                !party.OwnsCurrentSave||
                party.IsCampActivityActive||
                !party.State.Contains(
                    HavenFriend.Gale
                )||
                !CloudfernState.ValidCompany(
                    party.State.ParticipantMask
                )||
                !gale.gameObject.activeInHierarchy||
                !gale.IsFollowingPlayer||
                gale.IsPerformingResidentActivity||
                gale.IsTreeTraversalActive||
                gale.HasActiveAssignment||
                Planar(
                    player.position,
                    gale.transform.position
                )>20f||
                !Dry(player)||
                !Dry(gale.transform)
            )
                return false;

            return restJourney==null||
                party.State.ParticipantMask==
                    restCompany&&
                DradeRaSave.ActiveSlotIndex==
                    restSlot&&
                gale
                    .GetComponent<FollowMyLeader>()
                    .TeleportRecoveryRevision==
                    restRevision;
        }

        /// <summary>
        /// Start distances are 8 for the player and 9 for Gale. The scene's wind cue must also be
        /// found and match the configured cue point.
        /// </summary>
        bool TryBeginRest()
        {
            if(
                restJourney!=null||
                Time.timeScale<=0f||
                DradeRa.Missions
                    .MissionTimelineController
                    .BlocksContextInput||
                !LoadRestSites()||
                !RestCompany()||
                Planar(
                    player.position,
                    restSites.Start
                )>8f||
                Planar(
                    gale.transform.position,
                    restSites.Start
                )>9f
            )
                return false;

            // Exactly one active wind cue may exist in the Cloudfern scene. More than one makes
            // SingleOrDefault throw.
            restCue=SceneManager
                .GetSceneByName("Cloudfern")
                .GetRootGameObjects()
                .SelectMany(g =>
                    g.GetComponentsInChildren<
                        CloudfernWindCue>()
                )
                .SingleOrDefault();

            // A cue more than .1 units from the site's configured point is refused, so the scene
            // and the site asset must agree.
            if(
                !restCue||
                !restCue.isActiveAndEnabled||
                Vector3.Distance(
                    restCue.transform.position,
                    restSites.Cue
                )>.1f
            )
                return false;

            restCompany=
                HavenJourneyPartyController
                    .Active.State.ParticipantMask;
            restSlot=
                DradeRaSave.ActiveSlotIndex;
            restRevision=gale
                .GetComponent<FollowMyLeader>()
                .TeleportRecoveryRevision;

            restJourney=new(
                scope,
                restSlot,
                restCompany,
                DradeRa.Atmosphere
                    .FantasyDayNightController.Active
                    .CalendarDate.TotalDays,
                restSites.Start,
                restSites.Rest
            );

            restSampleTime=Time.fixedTime;

            SampleRest(.02f);

            return restJourney!=null;
        }

        /// <summary>
        /// Same sight test as GuideWatching, aimed at the cue's look point: in front of the camera,
        /// inside the viewport margins, and blocked only by characters or water.
        /// </summary>
        bool WatchingRestCue()
        {
            if(
                !restCue||!restCue.isActiveAndEnabled||
                !Camera.main
            )
                return false;

            var point=restCue.LookPoint;

            var view=Camera.main
                .WorldToViewportPoint(point);

            if(
                view.z<=0f||
                view.x<.02f||view.x>.98f||
                view.y<.02f||view.y>.98f
            )
                return false;

            var toward=
                point-Camera.main.transform.position;

            int count=
                Physics.RaycastNonAlloc(
                    Camera.main.transform.position,
                    toward.normalized,
                    restSightHits,
                    toward.magnitude,
                    ~0,
                    QueryTriggerInteraction.Ignore
                );

            if(
                count==restSightHits.Length
            )
                return false;

            for(int i=0;i<count;i++)
            {
                var hit=restSightHits[i];

                if(
                    !CharacterCollisionPolicy
                        .IsCharacterCollider(
                            hit.collider
                        )
                    &&
                    !hit.collider
                        .GetComponentInParent<
                            DradeRa.Water
                            .LocalWaterSurface
                        >()
                )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Passes whether the player is watching and the current breeze strength, which is 0 when
        /// the cue is gone, so the progress can time the quiet between gusts.
        /// </summary>
        void SampleRest(float seconds)
        {
            restJourney.Observe(
                DradeRaSave.HavenOccasionsStateKey,
                DradeRaSave.ActiveSlotIndex,
                HavenJourneyPartyController.Active
                    ? HavenJourneyPartyController
                        .Active.State.ParticipantMask
                    : 0,
                DradeRa.Atmosphere
                    .FantasyDayNightController.Active
                    .CalendarDate.TotalDays,
                player.position,
                gale.transform.position,
                RestCompany(),
                WatchingRestCue(),
                restCue
                    ? restCue.BreezeStrength
                    : 0f,
                seconds
            );

            if(restJourney.Failed)
            {
                restJourney=null;
                return;
            }

            var evidence=restJourney.Evidence();

            if(
                evidence!=null&&
                HavenOccasionController.Active
                    .RecordCloudfernRest(
                        DradeRa.Atmosphere
                            .FantasyDayNightController.Active
                            .CalendarDate.TotalDays,
                        restCompany,
                        evidence
                    )
            ){
                DradeRa.Missions
                    .MissionTimelineController
                    .NotifyMissionCompleted(RestId);
                gale.GetComponent<
                    DradeRa.Creatures.Dragonettes
                    .DragonetteSocialActivityPresentation
                >()?.ShowOccasionResponse(
                    "There is the quiet between the gusts. " +
                    "We can take our time together.",6f);
                // Cleared only after an accepted save, like the other single-progress missions.
                restJourney=null;
            }
        }

        /// <summary>
        /// Also cancels if the wind cue is destroyed or disabled mid-rest.
        /// </summary>
        void UpdateRest()
        {
            if(restJourney==null)
                return;

            if(
                !RestCompany()||
                !restCue||!restCue.isActiveAndEnabled
            ){
                restJourney=null;
                return;
            }

            if(
                Time.timeScale<=0f||
                Time.fixedTime<=restSampleTime
            )
                return;

            float e=Time.fixedTime-restSampleTime;

            restSampleTime=Time.fixedTime;

            SampleRest(e);
        }

        /// <summary>
        /// Drops the cue too, so the next start searches the scene again.
        /// </summary>
        void CancelRest()
        {
            restJourney=null;
            restCue=null;
        }

        bool RestPrompt(
            out DradeRa.UI.GameplayHudPrompt prompt
        )
        {
            prompt=default;

            if(!LoadRestSites())
                return false;

            bool ready=restJourney==null&&
                Time.timeScale>0f&&
                !DradeRa.Missions
                    .MissionTimelineController
                    .BlocksContextInput&&
                RestCompany()&&
                Planar(
                    player.position,
                    restSites.Start
                )<=8f&&
                Planar(
                    gale.transform.position,
                    restSites.Start
                )<=9f;

            // After arrival the text follows the breeze: at or below .3 it settles, at or above .7
            // it gusts, otherwise it is in between. For example, .5 shows the middle text.
            string detail=restJourney==null
                ? "Begin on the far bank with Gale, then follow " +
                  "the grounded route to the sheltered ledge."
                : restJourney.Arrived
                    ? restCue&&restCue.BreezeStrength<=.3f
                        ? "The fronds settle. Watch the quiet spell " +
                          "together."
                        : restCue&&restCue.BreezeStrength>=.7f
                            ? "A gust stirs the fern. Keep watching " +
                              "together."
                            : "Stay together and watch for quiet " +
                              "between the gusts."
                    : "Reach the mid-canopy rest together. Wait when " +
                      "Gale falls behind.";

            prompt=new(
                "A pause between the crowns",
                detail,
                ready
                    ? DradeRaControls.ContextActionLabel
                    : "",
                ready
                    ? "Find the sheltered rest"
                    : "",139,
                new(.4f,.7f,.65f)
            );

            return true;
        }

        /// <summary>
        /// Unlocks after the home mission is complete and the saved state records the practice.
        /// </summary>
        public bool WelcomeUnlocked =>
            HomeUnlocked&&State.HomePractised&&
            DradeRa.Missions
                .MissionTimelineController
                .IsComplete(HomeId);

        /// <summary>
        /// Before the welcome is saved this behaves like the other Requested checks. Afterwards it
        /// is true whenever the player is within 25 planar units of the perch centre, which keeps
        /// repeat rests available. Because TryInteract and TryGetHudPrompt test it first, it takes
        /// over near the perch.
        /// </summary>
        bool WelcomeRequested =>
            WelcomeUnlocked&&(
                !State.Welcomed
                    ? DradeRa.Missions
                        .MissionTimelineController
                        .IsAccepted(WelcomeId)&&
                      DradeRa.Missions
                        .MissionTimelineController
                        .IsTracked(WelcomeId)&&
                      !DradeRa.Missions
                        .MissionTimelineController
                        .IsComplete(WelcomeId)
                    : LoadPerchSites()&&
                      Planar(
                          player.position,
                          perchSites.Centre
                      )<25f
            );

        /// <summary>
        /// Context check for both welcome phases. Companions must have saved residences and be free
        /// and within 40 of the player. held means friends must be in resident activities,
        /// otherwise following. resting adds the perch-side conditions.
        /// </summary>
        bool WelcomeContext(
            bool resting,
            bool held=false
        ){
            var party=HavenJourneyPartyController.Active;

            if(
                !WelcomeRequested||
                scope!=
                DradeRaSave.HavenOccasionsStateKey||
                !HavenOccasionController.Active
                    .OwnsCurrentSave||
                !party||
                !party.OwnsCurrentSave||
                party.IsCampActivityActive||
                !CloudfernState.WelcomeCompany(
                    party.State.ParticipantMask
                )||
                !LoadHomeSites()||
                !LoadPerchSites()
            )
                return false;

            var friends=party.State.Companions
                .Select(n =>
                    HavenOccasionController.Active
                        .FindCommunityFriend(n)
                        ?.GetComponent<
                            DradeRa.Creatures.Dragonettes
                            .DragonetteRecoveryController
                        >()
                )
                .ToArray();

            if(
                friends.Any(f =>
                    !f||
                    !f.gameObject.activeInHierarchy||
                    !f.HasSavedResidence||
                    f.IsTreeTraversalActive||
                    f.HasActiveAssignment||
                    Planar(
                        f.transform.position,
                        player.position
                    )>40f||
                    (held
                        ? !f.IsPerformingResidentActivity
                        : !f.IsFollowingPlayer||
                            f.IsPerformingResidentActivity
                    )
                )
            )
                return false;

            bool current=
                welcomeJourney!=null||welcomeRest!=null;

            // A running phase locks the mask, slot, friend order and each friend's revision.
            if(current)
            {
                if(
                    party.State.ParticipantMask!=
                        welcomeMask||
                    DradeRaSave.ActiveSlotIndex!=
                        welcomeSlot||
                    !friends.SequenceEqual(
                        welcomeFriends
                    )||
                    friends.Select((f,i) =>
                        f.GetComponent<FollowMyLeader>()
                            .TeleportRecoveryRevision==
                        welcomeRevisions[i]
                    ).Any(v => !v)
                )
                    return false;
            }

            // Resting needs the Cloudfern scene and perch presentation, the player dry within 5 of
            // the centre, friends dry within 12, and everyone clear of the work area. Before the
            // first welcome, the mask must equal the company saved on arrival.
            if(resting)
            {
                if(
                    !SceneManager.GetSceneByName(
                        "Cloudfern"
                    ).isLoaded||
                    !CloudfernPerchPresentation.Active||
                    !Dry(player)||
                    Planar(
                        player.position,
                        perchSites.Centre
                    )>5f||
                    !CloudfernPerchPresentation.Active
                        .KeepsWorkAreaClear(player)||
                    friends.Any(f =>
                        !Dry(f.transform)||
                        Planar(
                            f.transform.position,
                            perchSites.Centre
                        )>12f||
                        !CloudfernPerchPresentation.Active
                            .KeepsWorkAreaClear(
                                f.transform
                            )
                    )||
                    (!State.Welcomed&&
                        party.State.ParticipantMask!=
                        State.WelcomeArrivalCompany)
                )
                    return false;
            }

            // Friends are refreshed only while idle, so CaptureWelcome reads revisions in this
            // order.
            if(!current)
            {
                welcomeFriends.Clear();
                welcomeFriends.AddRange(friends);
            }

            return true;
        }

        /// <summary>
        /// Captures the mask, slot and revisions in welcomeFriends order, and restarts the sample
        /// clock. It must follow a successful WelcomeContext call.
        /// </summary>
        void CaptureWelcome()
        {
            welcomeMask=
                HavenJourneyPartyController
                    .Active.State.ParticipantMask;
            welcomeSlot=
                DradeRaSave.ActiveSlotIndex;
            welcomeRevisions=welcomeFriends.Select(
                f => f.GetComponent<FollowMyLeader>()
                    .TeleportRecoveryRevision
            ).ToArray();

            welcomeSampleTime=Time.fixedTime;
        }

        /// <summary>
        /// Until the welcome arrival is saved, the action starts the journey from home to the
        /// perch. Afterwards it starts a rest at the perch, gated by the 30-second repeat cooldown.
        /// </summary>
        bool TryWelcomeInteract()
        {
            if(
                Time.timeScale<=0f||
                DradeRa.Missions
                    .MissionTimelineController
                    .BlocksContextInput||
                welcomeJourney!=null||
                welcomeRest!=null
            )
                return false;

            if(!State.WelcomeArrived)
            {
                // The player must be dry within 6 and friends dry within 9 of the home point.
                if(
                    !WelcomeContext(false) ||
                    !Dry(player)||
                    Planar(
                        player.position,
                        homeSites.Home
                    )>6f||
                    welcomeFriends.Any(f =>
                        !Dry(f.transform)||
                        Planar(
                            f.transform.position,
                            homeSites.Home
                        )>9f
                    )
                )
                    return false;

                CaptureWelcome();

                welcomeJourney=new(
                    scope,
                    HomeDay,
                    welcomeMask,
                    homeSites.Home,
                    perchSites.Centre
                );

                SampleWelcomeJourney(.02f);

                return welcomeJourney!=null;
            }

            if(
                Time.time<welcomeNextRepeat||
                !WelcomeContext(true)
            )
                return false;

            CaptureWelcome();

            // Remembers whether this rest is a repeat, and marks friends as held before the loop
            // so CancelWelcome releases any that were already held if one refuses.
            welcomeRepeating=State.Welcomed;
            welcomeHeld=true;

            foreach(var friend in welcomeFriends)
            {
                if(
                    !friend.TryBeginJourneyActivity(
                        this,friend.transform
                    )
                ){
                    CancelWelcome();
                    return false;
                }
            }

            welcomeRest=new(
                scope,
                welcomeSlot,
                welcomeMask,
                HomeDay
            );

            return true;
        }

        /// <summary>
        /// Samples the welcome journey with the player first, then friends. After four settled
        /// seconds with the Cloudfern scene loaded, it saves the arrival and clears the phase
        /// either way.
        /// </summary>
        void SampleWelcomeJourney(float elapsed)
        {
            var actors=welcomeFriends
                .Select(f => f.transform)
                .Prepend(player)
                .ToArray();

            var wings=player
                .GetComponent<WowDragonController>();

            var flying=welcomeFriends
                .Select(f =>
                {
                    var follow=f
                        .GetComponent<FollowMyLeader>();

                    return
                        follow.IsSharingFlight||
                        follow.IsSharingSwimming;
                })
                .Prepend(wings.IsFlying||wings.IsSwimming)
                .ToArray();

            welcomeJourney.Observe(
                DradeRaSave.HavenOccasionsStateKey,
                HomeDay,
                HavenJourneyPartyController.Active
                    .State.ParticipantMask,
                actors.Select(a => a.position).ToArray(),
                flying,
                actors.Select(Dry).ToArray(),
                WelcomeContext(false),
                elapsed
            );

            if(welcomeJourney.Failed)
            {
                CancelWelcome();
                return;
            }

            if(
                !welcomeJourney.Complete||
                !SceneManager.GetSceneByName(
                    "Cloudfern"
                ).isLoaded
            ){
                welcomeArrivalRest=-1f;
                return;
            }

            if(welcomeArrivalRest<0f)
                welcomeArrivalRest=Time.time;

            if(Time.time-welcomeArrivalRest<4f)
                return;

            // Saving the welcome arrival does not notify the mission. Only the first completed
            // rest does.
            if(
                HavenOccasionController.Active
                    .RecordCloudfernWelcomeArrival(
                        HomeDay,welcomeMask,
                        welcomeJourney.Evidence()
                    )
            ){
                gale.GetComponent<
                    DradeRa.Creatures.Dragonettes
                    .DragonetteSocialActivityPresentation
                >()?.ShowOccasionResponse(
                    "We remembered a way here with room for another " +
                    "friend. Let’s share the perch.",
                    6f
                );
            }

            CancelWelcome();
        }

        /// <summary>
        /// Pausing returns before the context check, so it never cancels. The context uses resting
        /// mode while a rest runs and held mode once friends are held.
        /// </summary>
        void UpdateWelcome()
        {
            if(
                welcomeJourney==null&&
                welcomeRest==null
            )
                return;

            if(Time.timeScale<=0f)
                return;

            if(!WelcomeContext(
                welcomeRest!=null,
                welcomeHeld
            )){
                CancelWelcome();
                return;
            }

            if(Time.fixedTime<=welcomeSampleTime)
                return;

            float e=
                Time.fixedTime-welcomeSampleTime;

            welcomeSampleTime=Time.fixedTime;

            if(welcomeJourney!=null)
            {
                SampleWelcomeJourney(e);
                return;
            }

            // Every held friend must keep its activity at the perch work point, or the rest is
            // cancelled.
            if(
                welcomeFriends.Any(f =>
                    !f.HoldWithinResidentActivity(
                        this,
                        perchSites.WorkPoint
                    )
                )
            ){
                CancelWelcome();
                return;
            }

            var actors=welcomeFriends
                .Select(f => f.transform)
                .Prepend(player)
                .ToArray();

            welcomeRest.Observe(
                DradeRaSave.HavenOccasionsStateKey,
                DradeRaSave.ActiveSlotIndex,
                HavenJourneyPartyController
                    .Active.State.ParticipantMask,
                HomeDay,
                actors.Select(a => a.position).ToArray(),
                actors.Select(Dry).ToArray(),
                e
            );

            if(welcomeRest.Failed)
            {
                CancelWelcome();
                return;
            }

            var evidence=welcomeRest.Evidence();

            // No evidence yet means the rest is still running.
            if(evidence==null)
                return;

            // A repeat rest skips saving but still shows Gale's response and restarts the
            // cooldown. For example, finishing at Time.time 100 allows the next rest at 130.
            if(
                welcomeRepeating||
                HavenOccasionController.Active
                    .RecordCloudfernWelcomeRest(
                        HomeDay,welcomeMask,
                        evidence
                    )
            ){
                if(!welcomeRepeating)
                {
                    DradeRa.Missions
                        .MissionTimelineController
                        .NotifyMissionCompleted(
                            WelcomeId
                        );
                }

                gale.GetComponent<
                    DradeRa.Creatures.Dragonettes
                    .DragonetteSocialActivityPresentation
                >()?.ShowOccasionResponse(
                    "I don’t need to be first to leap. There’s room to arrive, " +
                    "and room for all of us to pause.",6f);

                welcomeNextRepeat=
                    Time.time+30f;
            }

            CancelWelcome();
        }

        /// <summary>
        /// Releases held friends using the same still-in-party test as CancelPerch, then clears
        /// both phases and the captured context.
        /// </summary>
        void CancelWelcome()
        {
            var party=HavenJourneyPartyController.Active;

            if(welcomeHeld)
            {
                foreach(var friend in welcomeFriends)
                {
                    if(!friend)
                        continue;

                    friend.EndJourneyActivity(
                        this,
                        scope==DradeRaSave
                            .HavenOccasionsStateKey&&
                        party&&party.OwnsCurrentSave&&
                        Enum.TryParse(
                            friend.Identity
                                .DisplayName,
                            out HavenFriend name
                        )&&
                        party.State.Contains(name)
                    );
                }
            }

            welcomeFriends.Clear();
            welcomeJourney=null;
            welcomeRest=null;
            welcomeHeld=false;
            welcomeRevisions=null;
            welcomeArrivalRest=-1f;
        }

        /// <summary>
        /// Targets the perch centre once the arrival is saved or the journey runs, otherwise the
        /// home point. Readiness uses strict limits of 5 and 12 when resting, and 6 and 9 before.
        /// </summary>
        bool WelcomePrompt(
            out DradeRa.UI.GameplayHudPrompt prompt
        )
        {
            prompt=default;

            if(
                !LoadHomeSites()||
                !LoadPerchSites()
            )
                return false;

            bool resting=State.WelcomeArrived;

            Vector3 target=
                resting||welcomeJourney!=null
                    ? perchSites.Centre
                    : homeSites.Home;

            bool ready=
                welcomeJourney==null&&
                welcomeRest==null&&
                Time.time>=welcomeNextRepeat&&
                Time.timeScale>0f&&
                !DradeRa.Missions
                    .MissionTimelineController
                    .BlocksContextInput&&
                WelcomeContext(resting)&&
                Dry(player)&&
                Planar(
                    player.position,
                    target
                ) < (resting ? 5 : 6) &&
                welcomeFriends.All(f =>
                    Dry(f.transform)&&
                    Planar(
                        f.transform.position,
                        target
                    ) < (resting ? 12 : 9)
                );

            string detail=welcomeRest!=null
                ? "Stay together beside the restored perch."
                : !resting
                    ? welcomeJourney!=null
                        ? "Return to Cloudfern with your whole " +
                          "company, then climb to the restored " +
                          "perch. Wait for friends."
                        : "Invite Gale and another friend to the " +
                          "Haven viewpoint, then begin the return " +
                          "visit."
                    : State.Welcomed
                        ? "There is room to pause here together again."
                        : "Bring the friends who returned with you and " +
                          "share the welcoming perch.";

            prompt=new(
                "Not the first to leap",
                detail,
                ready
                    ? DradeRaControls.ContextActionLabel
                    : "",
                ready
                    ? resting
                        ? "Share the welcoming perch"
                        : "Return with friends"
                    : "",144,
                new(.4f,.7f,.65f)
            );

            return true;
        }

        /// <summary>
        /// Set in Awake and cleared in OnDestroy. A second instance disables itself instead of
        /// replacing it.
        /// </summary>
        public static CloudfernExpedition Active
        { get; private set; }
        /// <summary>
        /// Cloudfern state from the active occasion controller, or null when either is missing.
        /// </summary>
        public CloudfernState State
            => HavenOccasionController
                .Active?.State?.Cloudfern;

        /// <summary>
        /// Required by every Unlocked check: enabled, with player and Gale assigned, Gale having a
        /// saved residence, and valid state.
        /// </summary>
        public bool IsAvailable => isActiveAndEnabled
            && player && gale && gale
                .HasSavedResidence
            && State != null && State.IsValid;
        /// <summary>
        /// The invitation opens once the named earlier mission is complete.
        /// </summary>
        public bool Unlocked => IsAvailable
            && DradeRa.Missions.MissionTimelineController.IsComplete(
                "first-family-empty-nests");
        bool Requested =>
            Unlocked
            && DradeRa.Missions.MissionTimelineController.IsAccepted(InvitationId)
            && DradeRa.Missions.MissionTimelineController.IsTracked(InvitationId)
            && !DradeRa.Missions.MissionTimelineController.IsComplete(InvitationId);

        /// <summary>
        /// Captures the save scope and creates the compass as a child of this object, starting at
        /// the haven point.
        /// </summary>
        void Awake()
        {
            if (Active && Active != this)
            {
                Debug.LogError("Duplicate Cloudfern mission owner", this);
                enabled = false;
                return;
            }

            Active = this;
            scope = DradeRaSave.HavenOccasionsStateKey;
            compass = new GameObject(
                "Cloudfern invitation compass").transform;
            compass.SetParent(transform, false);
            compass.position = havenPoint;
        }

        void OnDestroy()
        {
            Cancel();

            if (Active == this)
                Active = null;
        }
        /// <summary>
        /// Disabling the component cancels every mission and releases held friends, like
        /// destruction does.
        /// </summary>
        void OnDisable() => Cancel();

        /// <summary>
        /// Invitation readiness. Unlike the planar checks elsewhere, it uses full 3D distances:
        /// player within 6 of the haven point and Gale within 9 of the player. The player must be
        /// grounded, and Gale within 1.1 of her activity ground. The camera's horizontal forward
        /// must point toward the horizon point with a dot product of at least .9, which is within
        /// about 26 degrees.
        /// </summary>
        bool Ready()
        {
            if (!Requested || scope != DradeRaSave.HavenOccasionsStateKey
                || !HavenOccasionController.Active.OwnsCurrentSave
                || !Camera.main)
                return false;
            if (!gale.gameObject.activeInHierarchy
                || Vector3.Distance(player.position, havenPoint) > 6f
                || Vector3.Distance(player.position, gale.transform.position) > 9f
                || gale.IsTreeTraversalActive || gale.HasActiveAssignment)
                return false;
            var wings = player.GetComponent<WowDragonController>();
            if (!wings || !wings.IsOnGround || wings.IsFlying || wings.IsSwimming
                || !gale.TryGetActivityGround(
                    gale.transform.position, out var activityGround, 0.55f)
                || Mathf.Abs(activityGround.y - gale.transform.position.y) > 1.1f)
                return false;
            var viewing = Vector3.ProjectOnPlane(Camera.main.transform.forward,
                Vector3.up).normalized;
            var toward = Vector3.ProjectOnPlane(
                horizonPoint - Camera.main.transform.position,
                Vector3.up).normalized;
            return Vector3.Dot(viewing, toward) >= 0.9f;
        }

        /// <summary>
        /// Routes the context action to the latest requested mission. Only when none of them is
        /// requested does it fall through to the invitation hold.
        /// </summary>
        public bool TryInteract()
        {
            if(WelcomeRequested)
                return TryWelcomeInteract();

            if(HomeRequested)
                return TryHomeInteract();

            if(PerchRequested)
                return TryPerchInteract();

            if(LoopRequested)
                return TryBeginLoop();

            if(GlideRequested)
                return TryBeginGlide();

            if(RestRequested)
                return TryBeginRest();

            if(CrossingRequested)
                return TryBeginCrossing();

            if(GuideRequested)
                return TryBeginGuide();

            if(ArrivalRequested)
                return TryBeginArrival();

            if (sharedSince >= 0f || Time.timeScale <= 0f
                || DradeRa.Missions
                    .MissionTimelineController.BlocksContextInput
                || !Ready()) return false;
            // A following Gale gets a journey activity and a resting Gale a resident activity.
            // Cancel ends whichever one was started.
            wasFollowing = gale.IsFollowingPlayer;
            guideHeld = wasFollowing
                ? gale.TryBeginJourneyActivity(
                    this, gale.transform)
                : gale.TryBeginResidentActivity(
                    this, gale.transform);
            if (!guideHeld) return false;
            sharedSince = Time.time;
            return true;
        }

        /// <summary>
        /// All missions advance first. A save scope change then cancels everything and adopts the
        /// new key. While the invitation hold runs, the context action is not read.
        /// </summary>
        void Update()
        {
            UpdateArrival();
            UpdateGuide();
            UpdateCrossing();
            UpdateRest();
            UpdateGlide();
            UpdateLoop();
            UpdatePerch();
            UpdateHome();
            UpdateWelcome();

            if (scope != DradeRaSave.HavenOccasionsStateKey)
            {
                Cancel();
                scope = DradeRaSave.HavenOccasionsStateKey;
            }

            if (sharedSince >= 0f)
            {
                // The hold ends as soon as readiness lapses or the game pauses. The diagnostic log
                // prints only when the process was started with the invitation-only flag.
                if (!Ready() || Time.timeScale <= 0f)
                {
                    if (System.Environment.GetCommandLineArgs().Contains(
                            "-cloudfernInvitationOnly"))
                    {
                        var wings = player.GetComponent<
                            WowDragonController>();
                        Debug.Log(
                            "CLOUDFERN_INVITATION_CANCEL requested=" +
                            Requested + " homeDistance=" +
                            Vector3.Distance(player.position, havenPoint) +
                            " guideDistance=" +
                            Vector3.Distance(player.position,
                                gale.transform.position) +
                            " tree=" + gale.IsTreeTraversalActive +
                            " assignment=" + gale.HasActiveAssignment +
                            " grounded=" + wings.IsOnGround +
                            " swimming=" + wings.IsSwimming +
                            " scale=" + Time.timeScale +
                            " guide=" + gale.transform.position +
                            " player=" + player.position +
                            " cameraForward=" +
                            Camera.main.transform.forward);
                    }
                    Cancel();
                    return;
                }

                // After four seconds of readiness the invitation is recorded. The hold is
                // cancelled whether or not the save accepted it.
                if (Time.time - sharedSince >= 4f)
                {
                    int day = DradeRa.Atmosphere
                        .FantasyDayNightController.Active
                        .CalendarDate.TotalDays;
                    bool saved = HavenOccasionController.Active
                        .RecordCloudfernInvitation(day, 3);
                    if (System.Environment.GetCommandLineArgs().Contains(
                            "-cloudfernInvitationOnly"))
                    {
                        Debug.Log(
                            "CLOUDFERN_INVITATION_FINISH saved=" + saved +
                            " invited=" + State.Invited + " day=" + day +
                            " owns=" +
                            HavenOccasionController.Active
                                .OwnsCurrentSave);
                    }
                    if (saved)
                    {
                        DradeRa.Missions
                            .MissionTimelineController
                            .NotifyMissionCompleted(InvitationId);
                        gale.GetComponent<DradeRa.Creatures.Dragonettes
                            .DragonetteSocialActivityPresentation>()
                            ?.ShowOccasionResponse(
                                "The fern crowns catch the cloud. Let's find " +
                                "a quiet ledge together before we leap.", 6f);
                    }
                    Cancel();
                }
                return;
            }

            // The HUD must grant this component the context action before TryInteract runs.
            if (DradeRaControls.ContextActionPressed
                && DradeRa.UI.DradeRaplayHud
                    .TryClaimContextAction(this)) TryInteract();
        }

        /// <summary>
        /// Releases the invitation hold, then every mission in turn. Each Cancel method is a no-op
        /// when its mission is idle.
        /// </summary>
        void Cancel()
        {
            if (guideHeld && gale)
            {
                if (wasFollowing) gale.EndJourneyActivity(this, true);
                else gale.EndResidentActivity(this);
            }
            guideHeld = false;
            sharedSince = -1f;

            CancelArrival();
            CancelGuide();
            CancelCrossing();
            CancelRest();
            CancelGlide();
            CancelLoop();
            CancelPerch();
            CancelHome();
            CancelWelcome();
        }

        /// <summary>
        /// Points the shared compass at the current goal for a mission id and returns a label. It
        /// returns false for an unknown id, an unavailable component or site assets that fail to
        /// load.
        /// </summary>
        public bool TryGetCompassTarget(string id,
            out Transform target, out string label)
        {
            target = null; label = "";
            
            if(id==WelcomeId&&IsAvailable)
            {
                if(!LoadHomeSites()||!LoadPerchSites())
                    return false;

                compass.position=
                    State.WelcomeArrived||
                    welcomeJourney!=null
                        ? perchSites.Centre
                        : homeSites.Home;

                target=compass;

                label=State.WelcomeArrived
                    ? "Share the restored perch with your returning friends"
                    : "Return to Cloudfern with Gale and another friend";

                return true;
            }

            if(id==HomeId&&IsAvailable)
            {
                if(!LoadHomeSites())
                    return false;

                // Home: the departure point before the return starts, then home, then the practice
                // air points or home, and otherwise the nearest target on the ground approach as
                // given by ApproachTarget.
                compass.position=!State.HomeReturned
                    ? homeReturn!=null
                        ? homeSites.Home
                        : homeSites.Departure
                    : !State.RibbonFitted
                        ? homeSites.Home
                        : homePractice!=null
                            ? homePractice.PlayerCheckpoint<2
                                ? homeSites.AirPoint(
                                    homePractice.PlayerCheckpoint
                                )
                                : homeSites.Home
                            : homeSites.ApproachTarget(player.position);

                target=compass;

                label=!State.HomeReturned
                    ? "Return together to Haven"
                    : !State.RibbonFitted
                        ? "Fit the ribbon with Gale"
                        : "Practise and return to the viewpoint";

                return true;
            }

            if(id==PerchId&&IsAvailable)
            {
                if(!LoadPerchSites())
                    return false;

                int timber=NextPerchTimber();

                compass.position=timber>=0
                    ? perchSites.TimberPoint(timber)
                    : perchSites.Centre;

                target=compass;

                label=timber>=0
                    ? "Recover fallen timber with Violet and Gale"
                    : "Restore the resting perch together";

                return true;
            }

            if(id==LoopId&&IsAvailable)
            {
                if(!LoadLoopSites())
                    return false;

                // Loop: the start while idle or on leg 1, and the rest point on leg 0.
                compass.position=
                    loop==null||loop.Leg==1
                        ? loopSites.Start
                        : loopSites.Rest;

                target=compass;

                label=loop==null
                    ? "Begin with Gale and Blaze at the mid-canopy rest"
                    : loop.Leg==0
                        ? "Reach the upper grounded perch together"
                        : "Return by the grounded climbing route";

                return true;
            }

            if(id==GlideId&&IsAvailable)
            {
                if(!LoadGlideSites())
                    return false;

                compass.position=glide==null
                    ? glideSites.Start
                    : glide.PlayerCheckpoint<2
                        ? glideSites.AirPoint(
                            glide.PlayerCheckpoint
                        )
                        : glideSites.Finish;

                target=compass;

                label=glide==null
                    ? "Begin the upper flight with Gale"
                    : glide.PlayerCheckpoint<2
                        ? "Glide through the marked upper route"
                        : "Land and regroup beside Gale";

                return true;
            }

            if(id==RestId&&IsAvailable)
            {
                if(!LoadRestSites())
                    return false;

                compass.position=restJourney==null
                    ? restSites.Start
                    : restSites.Rest;

                target=compass;

                label=restJourney==null
                    ? "Begin with Gale on the far bank"
                    : "Share the sheltered rest and watch the fern";

                return true;
            }

            if(id==CrossingId&&IsAvailable)
            {
                if(!LoadCrossingSites())
                    return false;

                compass.position=crossing==null
                    ? crossingSites.Start
                    : crossingSites.Finish;

                target=compass;

                label=crossing==null
                    ? "Begin the fallen-trunk crossing with Gale"
                    : "Regroup on the far bank with Gale";

                return true;
            }

            if(id==GuideId&&IsAvailable)
            {
                if(!LoadGuideSites())
                    return false;

                compass.position=
                    guideSites.Launch;

                target=compass;

                label=
                    "Watch Gale from the lower canopy ledge";

                return true;
            }

            if(id==ArrivalId&&IsAvailable)
            {
                compass.position=arrival==null
                    ? havenPoint
                    : landingPoint;
                target=compass;
                label=arrival==null
                    ? "Begin the journey with Gale at Haven"
                    : "Reach the sheltered Cloudfern landing together";
                return true;
            }

            // Any other id returns false. The invitation id falls through to the haven point.
            if(id!=InvitationId||!IsAvailable)
                return false;
            compass.position = havenPoint;
            target = compass;
            label = "Look toward the fern crowns with Gale";
            return true;
        }

        /// <summary>
        /// Builds the HUD prompt for the latest requested mission, in the same order as
        /// TryInteract. The invitation prompt shows within 25 units of the haven point.
        /// </summary>
        public bool TryGetHudPrompt(
            out DradeRa.UI.GameplayHudPrompt prompt)
        {
            if(WelcomeRequested)
                return WelcomePrompt(out prompt);

            if(HomeRequested)
                return HomePrompt(out prompt);

            if(PerchRequested)
                return PerchPrompt(out prompt);

            if(LoopRequested)
                return LoopPrompt(out prompt);

            if(GlideRequested)
                return GlidePrompt(out prompt);

            if(RestRequested)
                return RestPrompt(out prompt);

            if(CrossingRequested)
                return CrossingPrompt(out prompt);

            if(GuideRequested)
                return GuidePrompt(out prompt);

            if(ArrivalRequested)
                return ArrivalPrompt(out prompt);

            prompt = default;

            if(!Requested || Vector3.Distance(player.position,
                    havenPoint) > 25f) return false;
            bool ready = Ready();
            // The action is offered only when ready and no invitation hold is already running.
            bool actionReady = ready && sharedSince < 0f;
            prompt = new DradeRa.UI.GameplayHudPrompt(
                "The green above the mist",
                sharedSince >= 0f
                    ? "Keep looking toward the fern crowns together."
                    : ready ? "Hear Gale's invitation together."
                    : "Bring Gale to the Haven marker and turn toward " +
                      "Cloudfern's horizon.",
                actionReady ? DradeRaControls.ContextActionLabel : "",
                actionReady ? "Share the invitation" : "",135,
                new Color(.4f,.7f,.65f));
            return true;
        }
    }
}
