/*
 * Runs the ten-step Lagoonveil mission chain: it works out which step is current from the saved
 * Lagoonveil state, checks that the player, Tide and the required friends are present and
 * eligible, and then runs one of three kinds of activity. A step is either a clue read, a timed
 * shared moment on dry ground, or a physical route sampled each physics tick. Update drives
 * prompts, interaction and the shared-moment timer, while FixedUpdate feeds actor positions and
 * wet/dry flags into LagoonveilRouteProgress. Completed steps are recorded through
 * HavenOccasionController and reported to MissionTimelineController. Cancel is the single teardown
 * that releases held friends and clears all in-progress route and shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using DradeRa.Water;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    /// <summary>One resident experience shared by Tide, the player, and chosen friends.</summary>
    public sealed class LagoonveilExpedition : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Indexed by step number 0–9, as are Descriptions and Responses, so every array must keep
        /// exactly ten entries in mission order.
        /// </summary>
        private static readonly string[] Names =
        {
            "Three blues on the horizon", "The sheltered blue", "Stay beside me", "Where the bubbles go", "A place to breathe",
            "The second sky", "Those who waited", "A way back for everyone", "A little sheltered water", "Our remembered lagoon"
        };
        private static readonly string[] Descriptions =
        {
            "Hear Tide's memory and choose to travel together.", "Swim the sheltered approach with Tide, then land together.", "Follow the short practice swim and return to the dry ledge.",
            "Read two distinct water and light clues with Tide.", "Swim the first passage and reach the supported breathing ledge.", "Follow the passage into the hidden lagoon together.",
            "Read the travellers' marks with Tide and Glimmer.", "Follow the supported shallow and dry return loop.", "Prepare the Haven practice nook with Tide and Violet, then use its real water route.",
            "Return with Tide and another friend, then share a dry rest."
        };
        private static readonly string[] Responses =
        {
            "Three shades of blue. We can find the way together.", "This sheltered shore gives us room to begin.", "You stayed beside me, and we found our footing again.",
            "The water and daylight both show a way through.", "We can breathe here and choose our next step.", "Another sky, held inside the island.",
            "Someone waited here too. We remember their care.", "A way back should make room for everyone.", "A little sheltered water, close to home.",
            "Our lagoon is still here. So are the ways we learned together."
        };

        /// <summary>
        /// Step the running route was started for, or -1; a mismatch with the current step cancels
        /// the activity.
        /// </summary>
        private int routeStep = -1;
        /// <summary>
        /// Friends counted for the current company check; Company clears and rebuilds it on every
        /// call, so its contents are only valid right after that call.
        /// </summary>
        private readonly List<DragonetteRecoveryController> residents = new List<DragonetteRecoveryController>();
        /// <summary>
        /// Friends whose activity this component has claimed through Settle; Cancel releases each
        /// of them.
        /// </summary>
        private readonly List<DragonetteRecoveryController> held = new List<DragonetteRecoveryController>();
        /// <summary>
        /// The subset of held friends that were following the player, released with
        /// EndJourneyActivity instead of EndResidentActivity.
        /// </summary>
        private readonly HashSet<DragonetteRecoveryController> heldFollowers = new HashSet<DragonetteRecoveryController>();
        /// <summary>
        /// Step of the running shared moment, or -1 when none is running.
        /// </summary>
        private int sharedStep = -1;
        /// <summary>
        /// Cached navigation hint state passed by ref into LagoonveilSites; Cancel resets it.
        /// </summary>
        private int nookHintWaypoint = -1;
        private int clueHintIndex = -1;
        [SerializeField] private LagoonveilSites sites;
        [SerializeField] private Transform player;
        [SerializeField] private DragonetteRecoveryController tide;
        [SerializeField] private DragonetteRecoveryController glimmer;
        [SerializeField] private DragonetteRecoveryController violet;
        [SerializeField] private GameObject practiceNook;
        private WowDragonController movement;
        private Transform compass;
        private string scope;
        private bool validSites;
        private LagoonveilRouteProgress route;
        private LagoonveilRouteEvidence evidence;
        private int routeCompany;
        /// <summary>
        /// Per-tick route sample buffers: index 0 is the player and index i+1 is residents[i],
        /// sized once when the route starts.
        /// </summary>
        private Vector3[] actorPositions;
        private bool[] wet;
        private bool[] dry;
        /// <summary>
        /// Teleport-recovery revision of each route companion, captured at route start so that any
        /// recovery during the route can be detected.
        /// </summary>
        private int[] recoveryRevisions;
        private int sharedDay;
        private int sharedCompany;
        private float sharedStarted;
        /// <summary>
        /// Earliest Time.time at which the repeatable final step may run again after all ten are
        /// complete.
        /// </summary>
        private float nextRepeat;
        private int nookHint;
        private int clueHint;

        public static LagoonveilExpedition Active { get; private set; }
        public LagoonveilState State => HavenOccasionController.Active?.State?.Lagoonveil;
        /// <summary>
        /// Single gate used by every entry point; false when the sites are invalid, Tide has no
        /// saved residence or the Lagoonveil state is absent or invalid.
        /// </summary>
        public bool IsAvailable => isActiveAndEnabled && validSites && player != null && tide != null && tide.HasSavedResidence && State != null && State.IsValid;
        public bool IsParticipant(DragonetteRecoveryController friend) { return friend && held.Contains(friend); }

        /// <summary>
        /// Clamped so that once all ten are complete the current step stays at 9, the repeatable
        /// return.
        /// </summary>
        private int Step => State == null ? -1 : Mathf.Min(9, State.CompletedCount);
        private bool DetailLoaded { get { return SceneManager.GetSceneByName("Lagoonveil").isLoaded; } }

        private bool ActiveStep(int step)
        {
            // No step is active until the first-family-empty-nests mission is complete.
            if (!IsAvailable || step < 0 || !MissionTimelineController.IsComplete("first-family-empty-nests")) return false;
            // With all ten recorded, step 9 is no longer a tracked mission, only a
            // cooldown-limited repeat.
            if (step == 9 && State.CompletedCount == 10)
                return Time.time >= nextRepeat;
            // Otherwise the step's mission must be accepted, tracked and not yet complete.
            return MissionTimelineController.IsAccepted(LagoonveilMissions.Order[step]) && MissionTimelineController.IsTracked(LagoonveilMissions.Order[step]) && !MissionTimelineController.IsComplete(LagoonveilMissions.Order[step]);
        }

        private int Day { get { return FantasyDayNightController.Active == null ? -1 : FantasyDayNightController.Active.CalendarDate.TotalDays; } }

        private void Awake()
        {
            // A second instance disables itself, so only one component owns the missions through
            // Active.
            if (Active != null && Active != this) { Debug.LogError("Duplicate Lagoonveil mission owner", this); enabled = false; return; }
            Active = this;
            scope = DradeRaSave.HavenOccasionsStateKey;
            validSites = sites != null && sites.IsValid;
            movement = player == null ? null : player.GetComponent<WowDragonController>();
            // One shared anchor transform; TryGetCompassTarget moves it to whichever target is
            // requested.
            compass = new GameObject("Lagoonveil compass anchor").transform;
            compass.SetParent(transform, false);
        }

        /// <summary>
        /// Destruction releases friends without resuming their follow; disabling uses the default
        /// resume.
        /// </summary>
        private void OnDestroy() { Cancel(false); if (Active == this) Active = null; }
        private void OnDisable() { Cancel(); }

        /// <summary>
        /// Dry means above y 10.45 and, where a water surface exists, more than 0.18 above it; for
        /// example, with water at 10.50 a point at 10.60 counts as wet.
        /// </summary>
        private static bool DryFloor(Vector3 point) { return point.y > 10.45f && (!LocalWaterSurface.TryGetSurfaceAt(point, out float waterY) || point.y > waterY + 0.18f); }

        /// <summary>
        /// Friends are tested against their own activity ground within 1.1 units, while the player
        /// is tested by a downward ray of 2 units from half a unit up.
        /// </summary>
        private static bool Grounded(Transform actor)
        {
            if (actor == null) return false;
            var recovery = actor.GetComponent<DragonetteRecoveryController>();
            if (recovery != null)
                return recovery.TryGetActivityGround(actor.position, out Vector3 point, 0.55f) && Mathf.Abs(actor.position.y - point.y) < 1.1f && DryFloor(point);
            // The ray mask excludes only layer 2, and hits on character colliders or the actor's
            // own children are skipped. The surface must slope at most 34 degrees and also pass
            // DryFloor.
            return Physics.RaycastAll(actor.position + Vector3.up * 0.5f, Vector3.down, 2f, ~4, QueryTriggerInteraction.Ignore)
                .Any(h => !CharacterCollisionPolicy.IsCharacterCollider(h.collider) && !h.collider.transform.IsChildOf(actor) && Vector3.Angle(h.normal, Vector3.up) <= 34f && Mathf.Abs(actor.position.y - h.point.y) < 1.1f && DryFloor(h.point));
        }

        /// <summary>
        /// Adds the friend to residents when it qualifies and reports whether it does; friends with
        /// an assignment, climbing trees or more than 9 units from the player are refused.
        /// </summary>
        private bool Eligible(DragonetteRecoveryController friend, bool mustBeDry)
        {
            if (friend == null || !friend.gameObject.activeInHierarchy || !friend.HasSavedResidence || friend.IsTreeTraversalActive || friend.HasActiveAssignment || Vector3.Distance(friend.transform.position, player.position) > 9f) return false;
            // An already counted friend passes without repeating the dry and shared-flight checks,
            // which keeps residents free of duplicates.
            if (residents.Contains(friend)) return true;
            if (mustBeDry && !Grounded(friend.transform)) return false;
            var follower = friend.GetComponent<FollowMyLeader>();
            if (follower != null && follower.IsSharingFlight) return false;
            residents.Add(friend);
            return true;
        }

        /// <summary>
        /// Checks whether the present group can do the step and builds its company mask. Bit 0 is
        /// always set, and each resident adds bit 1 &lt;&lt; its HavenFriend value; a friend whose
        /// value is 2 turns mask 1 into 5.
        /// </summary>
        private bool Company(int step, bool mustBeDry, out int mask)
        {
            mask = 1;
            residents.Clear();
            if (!IsAvailable || movement == null || movement.IsFlying) return false;
            // Steps 0 and 8 take place at Haven; all other steps need the Lagoonveil scene loaded.
            bool needsDetail = step != 0 && step != 8;
            if (needsDetail && !DetailLoaded) return false;
            // Tide is always required, Glimmer on step 6 and Violet on step 8.
            if (!Eligible(tide, mustBeDry) || (step == 6 && !Eligible(glimmer, mustBeDry)) || (step == 8 && !Eligible(violet, mustBeDry)))
                return false;
            var party = HavenJourneyPartyController.Active;
            // Detail and route steps also require the journey party to own this save, contain Tide
            // and not be camping.
            if (needsDetail || LagoonveilState.NeedsRoute((LagoonveilExperience)step))
            {
                if (party == null || !party.OwnsCurrentSave || party.IsCampActivityActive || !party.State.Contains(HavenFriend.Tide)) return false;
                foreach (HavenFriend companion in party.State.Companions)
                {
                    var identity = HavenOccasionController.Active.FindCommunityFriend(companion);
                    var controller = identity == null ? null : identity.GetComponent<DragonetteRecoveryController>();
                    // Every party companion must be eligible and either following the player or
                    // already held here.
                    if (!Eligible(controller, mustBeDry) || (!controller.IsFollowingPlayer && !held.Contains(controller))) return false;
                }
                // Rejects residents, including Tide, that are neither following nor held.
                if (residents.Any(r => !r.IsFollowingPlayer && !held.Contains(r))) return false;
            }
            if (mustBeDry && (!Grounded(player) || !movement.IsOnGround || movement.IsSwimming)) return false;
            foreach (var friend in residents)
            {
                // A friend whose display name is not a HavenFriend name makes the whole company
                // invalid.
                if (!Enum.TryParse(friend.Identity.DisplayName, out HavenFriend role)) return false;
                mask |= 1 << (int)role;
            }
            // Final say on which combinations of friends fit the step belongs to LagoonveilState.
            return LagoonveilState.ValidCompany((LagoonveilExperience)step, mask);
        }

        private static float Planar(Vector3 a, Vector3 b) { return Vector3.ProjectOnPlane(a - b, Vector3.up).magnitude; }
        private Vector3 Target(int step)
        {
            // For the clue step the target is the first clue not yet read.
            if (step == 3) { for (int i = 0; i < 2; i++) if (!State.HasClue(i)) return sites.ClueNavigationTarget(i, player.position, ref clueHint, ref clueHintIndex); }
            // Route steps point at the next route waypoint until evidence exists, starting at
            // waypoint 0 before a route runs; step 8 does so only once the nook is prepared.
            if (LagoonveilState.NeedsRoute((LagoonveilExperience)step) && (step != 8 || State.NookPrepared) && evidence == null)
                return sites.For((LagoonveilExperience)step).NavigationTarget(route?.NextWaypoint ?? 0, player.position, ref nookHint, ref nookHintWaypoint);
            return sites.Point(step);
        }

        /// <summary>
        /// Compass provider for mission ids; it fails for unknown ids or when the chain is
        /// unavailable.
        /// </summary>
        public bool TryGetCompassTarget(string id, out Transform target, out string label)
        {
            target = null; label = "";
            int step = LagoonveilMissions.Index(id);
            if (step < 0 || !IsAvailable) return false;
            compass.position = Target(step);
            target = compass;
            // Steps 0 and 8 are labelled as Haven, the rest as Lagoonveil.
            label = (step == 0 || step == 8 ? "Haven · " : "Lagoonveil · ") + Names[step];
            return true;
        }

        private void Update()
        {
            // A different save key means another save was loaded, so everything is dropped without
            // resuming and the clue hints restart.
            if (scope != DradeRaSave.HavenOccasionsStateKey) { Cancel(false); scope = DradeRaSave.HavenOccasionsStateKey; clueHint = 0; clueHintIndex = -1; }
            // The practice nook object mirrors the saved prepared flag every frame.
            if (practiceNook) practiceNook.SetActive(State?.NookPrepared ?? false);
            int step = Step;
            // Called every frame while no step is active, but it only logs when a shared moment or
            // route is in progress.
            if (!ActiveStep(step)) { Cancel(true, "mission-changed"); return; }
            if (Time.timeScale <= 0f) return;
            // A route left over from an earlier step is abandoned.
            if (routeStep >= 0 && routeStep != step) { Cancel(); return; }
            if (DradeRaControls.ContextActionPressed && DradeRaplayHud.TryClaimContextAction(this)) TryInteract();
            if (sharedStep < 0) return;
            // Each held friend must keep holding at the step point, or the shared moment ends.
            foreach (var friend in held)
                if (!friend || !friend.HoldWithinResidentActivity(this, sites.Point(step))) { Cancel(true, "held-activity"); return; }
            // The moment also ends if the step or calendar day changes, the player moves more than
            // 4 units away, or the dry company changes in any way.
            if (sharedStep != step || Day != sharedDay || Planar(player.position, sites.Point(step)) > 4f || !Company(step, true, out int mask) || mask != sharedCompany) { Cancel(true, "shared-support-company"); return; }
            // Eight seconds of unbroken presence completes the shared moment.
            if (Time.time - sharedStarted >= 8f) { Finish(step, mask); Cancel(); }
        }

        /// <summary>
        /// Route sampling runs on the physics tick so it sees the same movement state as the
        /// controllers.
        /// </summary>
        private void FixedUpdate()
        {
            if (route == null || evidence != null) return;
            int step = Step;
            if (Time.timeScale <= 0f) return;
            // Company is rechecked without the dry requirement, and its mask must equal the one
            // captured at route start.
            if (!ActiveStep(step) || routeStep != step || !Company(step, false, out int mask) || mask != routeCompany) { Cancel(true, "route-eligibility"); return; }
            actorPositions[0] = player.position;
            wet[0] = movement.IsSwimmingAtSurface;
            dry[0] = !movement.IsSwimming && movement.IsOnGround && Grounded(player);
            for (int i = 0; i < residents.Count; i++)
            {
                var friend = residents[i];
                var follower = friend.GetComponent<FollowMyLeader>();
                // A changed recovery revision means the friend was teleported back, so the sample
                // can no longer be trusted.
                if (follower == null || follower.TeleportRecoveryRevision != recoveryRevisions[i]) { Cancel(true, "route-companion-recovery"); return; }
                actorPositions[i + 1] = friend.transform.position;
                wet[i + 1] = follower.IsSharingSwimming;
                dry[i + 1] = !wet[i + 1] && Grounded(friend.transform);
            }
            // Progress, failure and completion are decided inside LagoonveilRouteProgress from
            // these samples.
            route.Observe(scope, Day, mask, actorPositions, wet, dry, true, Time.fixedDeltaTime);
            if (route.Failed) { Cancel(true, "route-physical-sample"); return; }
            if (!route.Complete) return;
            evidence = route.Evidence();
            // Step 9 keeps its evidence and still needs a shared dry rest; TryInteract then skips
            // the route branch because evidence exists.
            if (step != 9) { Finish(step, mask); Cancel(); }
            else route = null;
        }

        /// <summary>
        /// Claims each resident for the activity; if any claim is refused, Cancel releases those
        /// already claimed.
        /// </summary>
        private bool Settle(int mask)
        {
            foreach (DragonetteRecoveryController friend in residents)
            {
                bool follows = friend.IsFollowingPlayer;
                // Friends following the player are claimed as journey activities, others as
                // resident activities.
                if (!(follows ? friend.TryBeginJourneyActivity(this, friend.transform) : friend.TryBeginResidentActivity(this, friend.transform))) { Cancel(); return false; }
                held.Add(friend);
                if (follows) heldFollowers.Add(friend);
            }
            return true;
        }

        /// <summary>
        /// Player and every resident must be within 3 units of the route's first point.
        /// </summary>
        private bool AtRouteStart(LagoonveilSites.Route profile) { return Planar(player.position, profile.points[0]) <= 3f && residents.All(r => Planar(r.transform.position, profile.points[0]) <= 3f); }

        /// <summary>
        /// Context-action entry; it does nothing while a shared moment runs or input is blocked.
        /// </summary>
        public bool TryInteract()
        {
            int step = Step;
            if (!ActiveStep(step) || Time.timeScale <= 0f || MissionTimelineController.BlocksContextInput || sharedStep >= 0) return false;
            // Step 8 first needs the nook prepared, which is recorded directly with a dry company
            // within 4 units of the nook site.
            if (step == 8 && !State.NookPrepared)
            {
                if (Planar(player.position, sites.Point(8)) > 4f || !Company(step, true, out int mask)) return false;
                return HavenOccasionController.Active.RecordLagoonveil(LagoonveilExperience.PracticeNook, Day, mask, null, -1, true);
            }
            // Starts a route when the step needs one and none has finished; while a route is
            // running, this branch refuses.
            if (LagoonveilState.NeedsRoute((LagoonveilExperience)step) && evidence == null)
            {
                if (route != null || !Company(step, false, out routeCompany)) return false;
                LagoonveilSites.Route profile = sites.For((LagoonveilExperience)step);
                if (!AtRouteStart(profile)) return false;
                // The route copies the scope, day and company mask, so a change in any of them can
                // be detected.
                route = new LagoonveilRouteProgress((LagoonveilExperience)step, scope, Day, routeCompany, profile.points, profile.contacts, 3f);
                routeStep = step;
                actorPositions = new Vector3[residents.Count + 1];
                wet = new bool[actorPositions.Length];
                dry = new bool[actorPositions.Length];
                // Assumes every resident has a FollowMyLeader component.
                recoveryRevisions = residents.Select(r => r.GetComponent<FollowMyLeader>().TeleportRecoveryRevision).ToArray();
                return true;
            }
            if (!Company(step, true, out int nonRouteMask)) return false;
            // Reading a clue within 4 units records its index; the second clue completes the step,
            // the first makes Tide hint at the other.
            if (step == 3)
            {
                for (int i = 0; i < 2; i++)
                    if (!State.HasClue(i) && Planar(player.position, sites.Clue(i)) <= 4f)
                    {
                        if (!HavenOccasionController.Active.RecordLagoonveil(LagoonveilExperience.MouthClues, Day, nonRouteMask, null, i, false)) return false;
                        if (State.HasClue(0) && State.HasClue(1)) Finish(step, nonRouteMask);
                        else tide.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse(i == 0 ? "Three worn bubbles follow the sheltered water. Let's find the daylight mark too." : "These pale strokes remember daylight. Let's find where the water led them.", 5f);
                        return true;
                    }
                return false;
            }
            // Any other step starts an eight-second shared moment at its point, timed in Update.
            if (Planar(player.position, sites.Point(step)) > 4f || !Settle(nonRouteMask)) return false;
            sharedStep = step; sharedDay = Day; sharedCompany = nonRouteMask; sharedStarted = Time.time;
            return true;
        }

        /// <summary>
        /// Records the step, notifies the mission timeline and shows Tide's response; if recording
        /// fails, nothing is notified or shown.
        /// </summary>
        private void Finish(int step, int mask)
        {
            // After all ten steps, the repeat only arms a 30-second cooldown and records nothing.
            if (step == 9 && State.CompletedCount == 10)
                nextRepeat = Time.time + 30f;
            else
            {
                // Evidence from a completed route, or null for non-route steps, goes into the
                // record.
                if (!HavenOccasionController.Active.RecordLagoonveil((LagoonveilExperience)step, Day, mask, evidence, -1, false)) return;
                MissionTimelineController.NotifyMissionCompleted(LagoonveilMissions.Order[step]);
            }
            tide.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse(Responses[step], 5f);
        }
        /// <summary>
        /// Safe to call repeatedly: when nothing is running it only resets the hint state.
        /// </summary>
        private void Cancel(bool resume = true, string reason = "cleanup")
        {
            nookHint = 0; nookHintWaypoint = -1;
            // Diagnostic log, written only when started with -lagoonveilOnly and something was in
            // progress.
            if ((sharedStep >= 0 || route != null) && System.Environment.GetCommandLineArgs().Contains("-lagoonveilOnly"))
                Debug.Log(string.Format("LAGOONVEIL_CANCEL reason={0} sharedStep={1} routeNext={2} state={3} ground={4} swim={5} player={6:F3} tide={7:F3} held={8} elapsed={9:F2}",
                    reason, sharedStep, route?.NextWaypoint, State?.CompletedCount, movement?.IsOnGround, movement?.IsSwimming,
                    player ? player.position : Vector3.zero, tide ? tide.transform.position : Vector3.zero, held.Count, Time.time - sharedStarted));
            // The resume flag reaches only journey followers; resident activities end without it.
            foreach (DragonetteRecoveryController friend in held)
                if (friend) { if (heldFollowers.Contains(friend)) friend.EndJourneyActivity(this, resume); else friend.EndResidentActivity(this); }
            held.Clear(); heldFollowers.Clear();
            route = null; evidence = null; routeStep = -1; sharedStep = -1;
        }

        /// <summary>
        /// Shows a prompt only within 25 units of the step target.
        /// </summary>
        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            int step = Step;
            if (!ActiveStep(step) || Planar(player.position, Target(step)) > 25f) return false;
            // Same route condition as Target, so the prompt and the compass agree about route
            // steps.
            bool route = LagoonveilState.NeedsRoute((LagoonveilExperience)step) && (step != 8 || State.NookPrepared) && evidence == null;
            bool ready = Company(step, !route, out int mask);
            bool near = Planar(player.position, Target(step)) <= 4f;
            string text = ready ? (sharedStep >= 0 ? "Stay here together while we share this moment." : this.route != null ? "Follow the marked route together; finish on supported dry ground." : Descriptions[step]) : "Bring Tide and the named friends. Wait for everyone together.";
            if (ready && sharedStep < 0 && this.route == null && step == 3)
                text = State.HasClue(0) ? "Read the pale daylight strokes on the second shore stone with Tide." : "Read the worn bubble marks on the first shore stone with Tide.";
            // Route steps can start only from the starting marker; other steps can start within 4
            // units of the target.
            bool canStart = ready && near && (!route || AtRouteStart(sites.For((LagoonveilExperience)step)));
            if (ready && route && this.route == null && !canStart)
                text = "Move to the starting marker and wait for everyone to arrive together.";
            bool startable = canStart && sharedStep < 0 && this.route == null;
            // The action label and verb appear only when a new activity could start right now.
            prompt = new GameplayHudPrompt(Names[step], text, startable ? DradeRaControls.ContextActionLabel : "", startable ? route ? "Begin route together" : "Share this experience" : "", 134, new Color(.35f, .70f, .80f));
            return true;
        }
    }
}
