/*
 * Runs a ten-step Bamboohush expedition whose current step comes from the saved
 * State.CompletedCount and whose missions come from IslandExpeditionMissions.Order. Each frame,
 * Update checks that the step is active, claims the context action to call TryInteract, and, while
 * a shared moment runs, keeps the reserved dragonettes held and restarts or cancels the timer when
 * conditions slip. Steps 2 and 4 instead finish through separate finds at site points. Completion
 * is stored through HavenOccasionController.RecordBamboohush before the mission timeline is
 * notified, and the same step and company rules also feed the compass target and the HUD prompt.
 */
using System.Collections.Generic;
using DradeRa.Atmosphere;
using DradeRa.Audio;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using DradeRa.Water;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    /// <summary>
    /// Only one instance may own the expedition: Awake publishes it through Active and disables any
    /// later duplicate.
    /// </summary>
    public sealed class BamboohushExpedition : MonoBehaviour, IGameplayHudSource
    {
        public static BamboohushExpedition Active { get; private set; }
        /// <summary>
        /// These four arrays are indexed by step number 0 to 9, so each needs ten entries in step
        /// order.
        /// </summary>
        private static readonly string[] Names = { "A hush across the water", "The quiet landing", "Marks among the stems", "Give them room", "The stream that turns them back", "A passage, not a plantation", "Their choice to cross", "Shade we can share", "A cool place at home", "Come back quietly" };
        private static readonly string[] Actions = { "Talk with Rosie", "Settle together", "Read this feeding mark", "Watch quietly", "Read this crossing clue", "Clear the fallen obstruction together", "Watch the crossing", "Share what we learned", "Make and use our shade nook", "Share a quiet rest" };
        private static readonly string[] Descriptions = { "Rosie notices a quiet bamboo island across the water.", "A gentle landing gives us room to look.", "Find three distinct feeding marks around the grove edge.", "Keep away from the panda's resting space.", "Look at both sides before changing anything.", "Remove fallen debris, leaving living roots intact.", "The panda chooses when to use our restored corridor.", "Fern helps us care for those already at home.", "Violet and Rosie make a small refuge. Let Rosie settle inside.", "Our shared place is still here. Take time together." };
        private static readonly string[] Responses = { "Shall we go quietly, together?", "Let's see what belongs here.", "They've left us a story in the stems.", "They can choose their own space.", "We need a little passage, not an empty grove.", "The living roots can stay.", "There they go. They chose it themselves.", "We can make room like that at home.", "It's cooler here. I'll sit with you.", "A place doesn't have to be ours to matter to us." };

        [SerializeField] private BamboohushSites sites;
        [SerializeField] private Transform player;
        [SerializeField] private DragonetteRecoveryController rosie, fern, violet;
        [SerializeField] private GameObject havenShade;
        /// <summary>
        /// Min(1) applies to all three fields: the radii in metres and the shared moment length in
        /// seconds.
        /// </summary>
        [SerializeField, Min(1f)] private float interactionRadius = 4f, companyRadius = 9f, sharedSeconds = 8f;
        private Transform compass;
        /// <summary>
        /// A sharedStep of -1 means no shared moment is running. TryInteract captures the step, day
        /// and company mask, and Update compares them every frame.
        /// </summary>
        private float sharedStarted = -1f; private int sharedStep = -1, sharedDay = -1, sharedCompany;
        /// <summary>
        /// heldFriends are the dragonettes reserved for the current moment. heldFollowers is the
        /// subset that was following the player, and it decides how each friend is released.
        /// </summary>
        private readonly List<DragonetteRecoveryController> heldFriends = new List<DragonetteRecoveryController>();
        private readonly HashSet<DragonetteRecoveryController> heldFollowers = new HashSet<DragonetteRecoveryController>();
        public bool IsParticipant(DragonetteRecoveryController friend) => friend && heldFriends.Contains(friend);
        /// <summary>
        /// crossingAtStart is the panda's CrossingSerial when step 6 began. scope holds the save
        /// key that was active when the moment started, so a change of save can be detected.
        /// </summary>
        private int crossingAtStart; private float crossingObservedSeconds, nextRestAllowed; private string scope;
        public BamboohushState State => HavenOccasionController.Active?.State?.Bamboohush;
        public bool IsAvailable => isActiveAndEnabled && sites && sites.IsValid && player && rosie && rosie.HasSavedResidence && State != null;
        private bool DetailLoaded => SceneManager.GetSceneByName("Bamboohush").isLoaded;
        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, step 9 is active in either of two cases. It can
        /// be a repeatable rest once all ten are complete, limited by nextRestAllowed, or, like
        /// every step, a mission that is accepted and tracked but not yet complete.
        /// </summary>
        private bool IsActiveStep(int step) => step == 9 && IsAvailable && State.CompletedCount == 10 && Time.time >= nextRestAllowed ||
            step >= 0 && step < 10 && IsAvailable && MissionTimelineController.IsAccepted(IslandExpeditionMissions.Order[step]) && MissionTimelineController.IsTracked(IslandExpeditionMissions.Order[step]) && !MissionTimelineController.IsComplete(IslandExpeditionMissions.Order[step]);
        /// <summary>
        /// Clamping to 9 keeps the step at the final rest after CompletedCount reaches 10.
        /// </summary>
        private int Step => State == null ? -1 : Mathf.Min(9, State.CompletedCount);

        private void Awake()
        {
            if (Active && Active != this) { Debug.LogError("Duplicate Bamboohush mission owner", this); enabled = false; return; }
            // The anchor is a child object that TryGetCompassTarget moves onto the current target,
            // so the compass always has a Transform to point at.
            Active = this; scope = DradeRaSave.HavenOccasionsStateKey; compass = new GameObject("Bamboohush compass anchor").transform; compass.SetParent(transform, false);
        }
        private void OnDestroy() { CancelShared(); if (Active == this) Active = null; }
        private void OnDisable() => CancelShared();

        private bool Near(Vector3 point, float radius) => player && Vector3.Distance(player.position, point) <= radius;
        /// <summary>
        /// A dragonette counts as grounded when its own activity ground probe finds ground within
        /// 1.1 vertically. Any other actor is tested with a 2 m downward raycast from 0.5 above it.
        /// That raycast skips its own and character colliders and accepts a hit with a slope of at
        /// most 34° that lies within 1.1 vertically. In both cases the floor must also be dry.
        /// </summary>
        private bool Grounded(Transform actor)
        {
            if (!actor) return false;
            var rosieActor = actor.GetComponent<DragonetteRecoveryController>();
            if (rosieActor)
            {
                if (!rosieActor.TryGetActivityGround(actor.position, out var ground, 0.55f) || Mathf.Abs(actor.position.y - ground.y) >= 1.1f) return false;
                return DryFloor(ground);
            }
            foreach (var hit in Physics.RaycastAll(actor.position + Vector3.up * .5f, Vector3.down, 2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if (!hit.collider.transform.IsChildOf(actor) && !CharacterCollisionPolicy.IsCharacterCollider(hit.collider) &&
                    Vector3.Angle(hit.normal, Vector3.up) <= 34f && Mathf.Abs(actor.position.y - hit.point.y) < 1.1f && DryFloor(hit.point)) return true;
            return false;
        }
        /// <summary>
        /// A floor is dry when it is above y 10.45 and, if local water exists there, more than 0.18
        /// above the surface. For example, with water at 11.0, a floor at 11.1 fails and one at
        /// 11.2 passes.
        /// </summary>
        private static bool DryFloor(Vector3 floor) =>
            floor.y > 10.45f && (!LocalWaterSurface.TryGetSurfaceAt(floor, out float water) || floor.y > water + .18f);
        /// <summary>
        /// A friend counts as nearby only while active, housed, not traversing a tree, free of
        /// other assignments, grounded, and within companyRadius of the point.
        /// </summary>
        private bool FriendNear(DragonetteRecoveryController friend, Vector3 point) =>
            friend && friend.gameObject.activeInHierarchy && friend.HasSavedResidence && !friend.IsTreeTraversalActive && !friend.HasActiveAssignment && Grounded(friend.transform) && Vector3.Distance(friend.transform.position, point) <= companyRadius;
        private bool PlayerStanding()
        {
            var controller = player ? player.GetComponent<global::WowDragonController>() : null;
            return controller && controller.IsOnGround && !controller.IsFlying && !controller.IsSwimming;
        }
        /// <summary>
        /// The panda counts as observed when the player is 8 to 35 m away, a point 0.7 above it is
        /// inside the main camera's viewport and in front of it, and nothing blocks the line from
        /// the camera. Passing settled as false skips the IsSettled check during the step 6
        /// crossing.
        /// </summary>
        private bool CanObserve(BamboohushPandaMotion wildlife, bool settled = true)
        {
            if (!wildlife || settled && !wildlife.IsSettled) return false;
            float distance = Vector3.Distance(player.position, wildlife.transform.position);
            if (distance < 8f || distance > 35f) return false;
            var camera = Camera.main;
            if (!camera) return false;
            Vector3 target = wildlife.transform.position + Vector3.up * .7f, view = camera.WorldToViewportPoint(target);
            return view.z > 0 && view.x >= 0 && view.x <= 1 && view.y >= 0 && view.y <= 1 &&
                !Physics.Linecast(camera.transform.position, target, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        }
        /// <summary>
        /// Builds a bit mask of the present company and lets BamboohushState.ValidCompany judge it
        /// for the step. The player must be standing on dry ground with Rosie nearby. The mask
        /// starts at 5, step 7 adds 128 once Fern is near, and step 8 adds 16 once Violet is near.
        /// Update compares the mask each frame, so any change in company cancels the shared moment.
        /// </summary>
        private bool Company(int step, out int mask)
        {
            mask = 0;
            if (!IsAvailable || !Grounded(player) || !PlayerStanding() || !FriendNear(rosie, player.position)) return false;
            mask = 5;
            if (step == 7) { if (!FriendNear(fern, player.position)) return false; mask |= 128; }
            if (step == 8) { if (!FriendNear(violet, player.position)) return false; mask |= 16; }
            // Steps 1 to 6 and 9 also require the detail scene, a journey party that owns this
            // save and includes Rosie, and no camp activity. Every party companion must be nearby
            // and either following or already held here, and each adds its own bit.
            if ((step >= 1 && step <= 6) || step == 9)
            {
                var party = HavenJourneyPartyController.Active;
                if (!DetailLoaded || !party || !party.OwnsCurrentSave || !party.State.Contains(HavenFriend.Rosie) ||
                    ((!rosie.IsFollowingPlayer && !heldFriends.Contains(rosie)) || party.IsCampActivityActive)) return false;
                foreach (var companion in party.State.Companions)
                {
                    var identity = HavenOccasionController.Active.FindCommunityFriend(companion);
                    var friend = identity ? identity.GetComponent<DragonetteRecoveryController>() : null;
                    if (!FriendNear(friend, player.position) || (!friend.IsFollowingPlayer && !heldFriends.Contains(friend))) return false;
                    mask |= 1 << (int)companion;
                }
            }
            return BamboohushState.ValidCompany((BamboohushExperience)step, mask);
        }
        /// <summary>
        /// Returns the first unrecorded find within interactionRadius, or -1 if none is in reach.
        /// Step 2 has three finds and the other find step has two.
        /// </summary>
        private int FindIndex(int step)
        {
            var type = (BamboohushExperience)step;
            int count = step == 2 ? 3 : 2;
            for (int i = 0; i < count; i++) if (!State.HasFind(type, i) && Near(sites.FindPoint(type, i), interactionRadius)) return i;
            return -1;
        }
        /// <summary>
        /// For the find steps, the target is the first find not yet recorded. Once all are
        /// recorded, or for any other step, it is the step's site point.
        /// </summary>
        private Vector3 Target(int step)
        {
            if (step == 2 || step == 4)
            {
                int count = step == 2 ? 3 : 2;
                for (int i = 0; i < count; i++) if (!State.HasFind((BamboohushExperience)step, i)) return sites.FindPoint((BamboohushExperience)step, i);
            }
            return sites.Point(Mathf.Clamp(step, 0, 9));
        }
        public bool TryGetCompassTarget(string id, out Transform target, out string label)
        {
            target = null; label = "";
            int step = IslandExpeditionMissions.Index(id);
            if (!IsAvailable || step < 0) return false;
            compass.position = Target(step); target = compass;
            // Steps 0, 7 and 8 are labelled with the Haven friendship text, and all other steps
            // name the Bamboohush step.
            label = step == 0 || step == 7 || step == 8 ? "Haven · Bamboohush friendship" : "Bamboohush · " + Names[step];
            return true;
        }

        private void Update()
        {
            // After a save switch, held friends are released without resuming following, and the
            // new key is adopted.
            if (scope != DradeRaSave.HavenOccasionsStateKey) { CancelShared(false); scope = DradeRaSave.HavenOccasionsStateKey; }
            // The shade object is toggled before the pause and step checks, so it follows the
            // saved state even while paused.
            if (havenShade) havenShade.SetActive(State?.ShadePrepared ?? false);
            int step = Step;
            if (Time.timeScale <= 0) return;
            if (!IsActiveStep(step) || MissionTimelineController.BlocksContextInput) { CancelShared(); return; }
            if (DradeRaControls.ContextActionPressed && DradeRaplayHud.TryClaimContextAction(this)) TryInteract();
            if (sharedStep < 0) return;
            // Every reserved friend must keep holding near the target each frame. A missing friend
            // or a refused hold cancels the whole moment.
            foreach (var friend in heldFriends)
                if (!friend || !friend.HoldWithinResidentActivity(this, Target(step))) { TraceInterrupted("reservation"); CancelShared(); return; }
            int day = FantasyDayNightController.Active ? FantasyDayNightController.Active.CalendarDate.TotalDays : -1;
            // Changing step, leaving the target radius, losing or changing company, or rolling
            // over to a new calendar day all end the moment.
            if (step != sharedStep || !Near(Target(step), interactionRadius) || !Company(step, out int mask) || mask != sharedCompany || day != sharedDay)
            { TraceInterrupted("physical-company"); CancelShared(); return; }
            var wildlife = BamboohushDetail.Active ? BamboohushDetail.Active.Panda : null;
            // At step 3, the timer restarts while the settled panda is not in view, so it must be
            // watched continuously for sharedSeconds.
            if (step == 3 && !CanObserve(wildlife)) { sharedStarted = Time.time; return; }
            // Step 6 only accumulates time while the moving panda is visible. It can finish only
            // after a crossing newer than crossingAtStart, at least 6 s observed, and the panda
            // currently visible. The sharedSeconds timer still counts from the start and is not
            // reset here.
            if (step == 6)
            {
                if (wildlife && wildlife.IsMoving && CanObserve(wildlife, false)) crossingObservedSeconds += Time.deltaTime;
                if (!wildlife || wildlife.CrossingSerial <= crossingAtStart || crossingObservedSeconds < 6f || !CanObserve(wildlife, false)) return;
            }
            // At step 8, the timer restarts until the shade is prepared and Rosie, still counting
            // as nearby, stands within 3 m of site point 8.
            if (step == 8 && (!State.ShadePrepared || !FriendNear(rosie, sites.Point(8)) || Vector3.Distance(rosie.transform.position, sites.Point(8)) > 3f)) { sharedStarted = Time.time; return; }
            if (Time.time - sharedStarted < sharedSeconds) return;
            // The post-completion rest only shows Rosie's response and starts a 30 s cooldown.
            // Other steps respond and notify the timeline only if the record is accepted.
            if (step == 9 && State.CompletedCount == 10) { rosie.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse(Responses[step], 5); nextRestAllowed = Time.time + 30; }
            else if (HavenOccasionController.Active.RecordBamboohush((BamboohushExperience)step, day, mask)) { rosie.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse(Responses[step], 5); MissionTimelineController.NotifyMissionCompleted(IslandExpeditionMissions.Order[step]); }
            // Reserved friends are released once the timer has elapsed, whether or not the record
            // was accepted.
            CancelShared();
        }
        private void TraceInterrupted(string reason)
        {
            // Tracing only happens when the game is launched with this command-line flag.
            if (!System.Environment.GetCommandLineArgs().Contains("-bamboohushOnly")) return;
            Debug.Log($"BAMBOOHUSH_INTERRUPTED reason={reason} step={sharedStep} player={player.position} standing={PlayerStanding()} supported={Grounded(player)} near={Near(Target(Step), interactionRadius)} Rosie={rosie.transform.position} active={rosie.gameObject.activeInHierarchy} supportedRosie={Grounded(rosie.transform)} held={heldFriends.Count} elapsed={Time.time - sharedStarted:F2}");
        }
        /// <summary>
        /// Friends that were following end a journey activity and may resume following. Residents
        /// end a resident activity. All shared fields then return to the idle state.
        /// </summary>
        private void CancelShared(bool resumeFollowing = true)
        {
            foreach (var friend in heldFriends)
                if (friend)
                {
                    if (heldFollowers.Contains(friend)) friend.EndJourneyActivity(this, resumeFollowing);
                    else friend.EndResidentActivity(this);
                }
            heldFriends.Clear(); heldFollowers.Clear();
            sharedStarted = -1; sharedStep = -1; sharedDay = -1; sharedCompany = 0;
        }
        /// <summary>
        /// Reserves each friend whose bit 1 to 7 is set in the mask, with bit 0 not iterated. If
        /// one reservation fails, everyone already held is released and false is returned.
        /// </summary>
        private bool SettleCompany(int mask)
        {
            for (int i = 1; i < 8; i++) if ((mask & (1 << i)) != 0)
            {
                var identity = HavenOccasionController.Active.FindCommunityFriend((HavenFriend)i);
                var friend = identity ? identity.GetComponent<DragonetteRecoveryController>() : null;
                bool following = friend && friend.IsFollowingPlayer;
                if (!friend || !(following
                    ? friend.TryBeginJourneyActivity(this, friend.transform)
                    : friend.TryBeginResidentActivity(this, friend.transform))) { CancelShared(); return false; }
                heldFriends.Add(friend);
                if (following) heldFollowers.Add(friend);
            }
            return true;
        }
        public bool TryInteract()
        {
            int step = Step;
            if (!IsActiveStep(step) || Time.timeScale <= 0 || MissionTimelineController.BlocksContextInput || !Company(step, out int mask)) return false;
            int day = FantasyDayNightController.Active.CalendarDate.TotalDays;
            // The find steps skip the shared timer. Each press records one find by index, and when
            // the count reaches three or two, the step itself is recorded and the mission
            // notified.
            if (step == 2 || step == 4)
            {
                int find = FindIndex(step);
                if (find < 0) return false;
                if (!HavenOccasionController.Active.RecordBamboohush((BamboohushExperience)step, day, mask, find)) return false;
                if ((step == 2 ? State.FeedingFindCount == 3 : State.CrossingFindCount == 2) &&
                    HavenOccasionController.Active.RecordBamboohush((BamboohushExperience)step, day, mask))
                    MissionTimelineController.NotifyMissionCompleted(IslandExpeditionMissions.Order[step]);
                return true;
            }
            // Other steps start a shared moment only near the target and only when none is already
            // running.
            if (!Near(Target(step), interactionRadius) || sharedStep >= 0) return false;
            if (!SettleCompany(mask)) return false;
            // Step 8 first records the shade as prepared through the extra flag. If that record is
            // refused, the reservations are dropped.
            if (step == 8 && !State.ShadePrepared && !HavenOccasionController.Active.RecordBamboohush((BamboohushExperience)step, day, mask, -1, true)) { CancelShared(); return false; }
            if (step == 6)
            {
                var wildlife = BamboohushDetail.Active ? BamboohushDetail.Active.Panda : null;
                if (!wildlife) { CancelShared(); return false; }
                // The crossing serial is captured before the crossing is requested, so only a
                // crossing that starts after this point can complete the step.
                crossingAtStart = wildlife.CrossingSerial; crossingObservedSeconds = 0; wildlife.RequestCrossing();
            }
            // These captured values are what Update checks each frame, and sharedStarted begins
            // the timer.
            sharedStep = step; sharedDay = day; sharedCompany = mask; sharedStarted = Time.time;
            return true;
        }
        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            int step = Step;
            // A prompt appears within 20 m of the target. The action label and verb stay empty
            // unless the company is valid, the step can start, and no moment is running.
            if (!IsActiveStep(step) || !Near(Target(step), 20f)) return false;
            bool company = Company(step, out int mask);
            bool available = company && (step == 2 || step == 4 ? FindIndex(step) >= 0 : Near(Target(step), interactionRadius)) && sharedStep < 0;
            // The label explains the current blocker: a missing step-specific friend, the general
            // company requirement, the wait during a running moment, or otherwise the step
            // description.
            string label = company ? sharedStep >= 0 ? step == 6 ? "Give the panda space. Watch the actual crossing." : "Stay together while we share this moment." : Descriptions[step] :
                step == 8 ? "Bring Rosie and Violet to the shade nook." :
                step == 7 ? "Bring Rosie and Fern together here." : "Invite Rosie and wait for your friends on dry ground.";
            prompt = new GameplayHudPrompt(Names[step], label,
                company && available && sharedStep < 0 ? DradeRaControls.ContextActionLabel : "",
                company && available && sharedStep < 0 ? Actions[step] : "", 134, new Color(.4f, .75f, .55f));
            return true;
        }
    }
}
