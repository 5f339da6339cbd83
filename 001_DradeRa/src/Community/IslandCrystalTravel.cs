/*
 * Adds crystal fast travel to the player dragon in one scene. A static sceneLoaded hook attaches
 * the component, and Start reads the saved travel memory, finds the home crystal, cave entrances,
 * island targets and streamers, and back-fills discoveries from mission and occasion state. Update
 * places return-crystal markers near targets whose detail is loaded and sends the context action
 * to Interact, which records discoveries and opens the HUD selector. Travel starts the Transition
 * coroutine, which checks the party, holds streamers and waits on them, finds non-overlapping
 * landings for the player and following residents, commits everyone, and undoes its holds in a
 * finally block.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environments;
using DradeRa.Missions;
using DradeRa.Persistence;
using DradeRa.UI;
using DradeRa.Water;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    /// <summary>
    /// Acts through the static Active slot: Start sets it only after every target is gathered,
    /// OnDestroy clears it, and Update does nothing for an instance that is not Active.
    /// </summary>
    public sealed class IslandCrystalTravel : MonoBehaviour, IGameplayHudSource
    {
        public static IslandCrystalTravel Active { get; private set; }
        /// <summary>
        /// True from the moment Transition passes its party checks until its finally block runs;
        /// while set, marker scans, interaction and new travel are refused.
        /// </summary>
        public bool Busy { get; private set; }
        public bool IsLearningPaths { get; private set; }
        /// <summary>
        /// Reads false after a save slot or key switch even if the loaded memory is awakened,
        /// because OwnsCurrentSave is required.
        /// </summary>
        public bool PathsAwakened => OwnsCurrentSave && memory.Awakened;
        /// <summary>
        /// Set once every landing is found; while true RequestCancel is ignored, so a cancel cannot
        /// land between moving some friends and moving the player.
        /// </summary>
        public bool IsCommittingParty { get; private set; }
        public IslandTravelArt Art { get; private set; }
        /// <summary>
        /// Status text shown in the HUD prompt; every early exit of Transition and of the
        /// attunement overwrites it with its reason.
        /// </summary>
        public string Notice { get; private set; } = "Choose a place the crystals remember.";
        /// <summary>
        /// Returns the first marker in dictionary order that is within 6 units and active in the
        /// hierarchy, so markers hidden by RefreshMarkers because detail unloaded do not count.
        /// </summary>
        public RememberedDestination? NearbyIsland
        {
            get
            {
                foreach (var marker in markers)
                    if (marker.Value && marker.Value.gameObject.activeInHierarchy && Vector3.Distance(transform.position, marker.Value.position) < InteractionRange) return marker.Key;
                return null;
            }
        }
        /// <summary>
        /// Uses a fixed 10-unit radius, wider than the 6-unit return-crystal range; false until
        /// Start has found the crystal.
        /// </summary>
        public bool AtHomeCrystal => homeCrystal && Vector3.Distance(transform.position, homeCrystal.position) < 10f;
        /// <summary>
        /// True only when memory parsed and the key and slot captured in Start still match the
        /// current ones, so switching save slots disables every gated member without destroying the
        /// component.
        /// </summary>
        public bool OwnsCurrentSave => memory != null && saveKey == DradeRaSave.IslandTravelMemoryKey && slot == DradeRaSave.ActiveSlotIndex;
        public bool Has(RememberedDestination island) => OwnsCurrentSave && memory.Has(island);
        public bool AtCaveEntrance => caveEntranceMarkers.Any(marker => marker && Vector3.Distance(transform.position, marker.position) < InteractionRange);
        /// <summary>
        /// Counts island markers and cave entrance markers but not the home crystal.
        /// </summary>
        public bool AtReturnCrystal => NearbyIsland.HasValue || AtCaveEntrance;
        /// <summary>
        /// Only raises a flag; Transition polls it in its wait loops and once more before the
        /// landing search.
        /// </summary>
        public void RequestCancel() { if (Busy && !IsCommittingParty) cancelRequested = true; }

        /// <summary>
        /// World points each destination lands near: filled in Start from scene waypoints and site
        /// assets, Cloudfern from Update, CrystalCave during Transition.
        /// </summary>
        readonly Dictionary<RememberedDestination, Vector3> targets = new Dictionary<RememberedDestination, Vector3>();
        /// <summary>
        /// Grounded spot where each marker was placed; Transition prefers it over the raw target.
        /// </summary>
        readonly Dictionary<RememberedDestination, Vector3> landingAnchors = new Dictionary<RememberedDestination, Vector3>();
        /// <summary>
        /// Keyed by the destination whose enum name equals the streamer's AdminSceneName.
        /// </summary>
        readonly Dictionary<RememberedDestination, IslandSceneStreamer> streamers = new Dictionary<RememberedDestination, IslandSceneStreamer>();
        /// <summary>
        /// Markers are created lazily and never removed from this map, only shown or hidden.
        /// </summary>
        readonly Dictionary<RememberedDestination, Transform> markers = new Dictionary<RememberedDestination, Transform>();
        readonly List<Transform> caveEntranceMarkers = new List<Transform>();
        IslandTravelMemory memory;
        string saveKey;
        int slot;
        /// <summary>
        /// Ranges are world units; the timeout is real-time seconds per streaming wait.
        /// </summary>
        const float InteractionRange = 6f, PartyRange = 18f, LoadingTimeout = 120f;
        WowDragonController player;
        Rigidbody body;
        Transform homeCrystal;
        EmberreachSceneStreamer emberStreamer;
        Vector3 homeLanding;
        /// <summary>
        /// Unscaled time of the next marker refresh; Transition zeroes it so a refresh runs on the
        /// next frame.
        /// </summary>
        float nextScan;
        DragonetteRecoveryController[] residents;
        Transform markerRoot;
        /// <summary>
        /// Set by OnApplicationQuit so OnDestroy skips unloading the cave during shutdown.
        /// </summary>
        bool quitting;
        bool cancelRequested;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register() { SceneManager.sceneLoaded -= Loaded; SceneManager.sceneLoaded += Loaded; }
        /// <summary>
        /// Attaches only in the scene named CartoonDargonVerySmall, to the first
        /// WowDragonController found including inactive ones, and only when the art asset loads;
        /// the existing-component check prevents a second copy.
        /// </summary>
        static void Loaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "CartoonDargonVerySmall") return;
            var player = scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<WowDragonController>(true)).FirstOrDefault();
            if (player && !player.GetComponent<IslandCrystalTravel>() && Resources.Load<IslandTravelArt>("IslandTravelArt")) player.gameObject.AddComponent<IslandCrystalTravel>();
        }

        IEnumerator Start()
        {
            player = GetComponent<WowDragonController>();
            body = GetComponent<Rigidbody>();
            Art = Resources.Load<IslandTravelArt>("IslandTravelArt");
            saveKey = DradeRaSave.IslandTravelMemoryKey;
            slot = DradeRaSave.ActiveSlotIndex;
            // The key and slot are captured before this check so OwnsCurrentSave can later detect
            // a switch. On any failure the stored string is not rewritten, and Active is never
            // set, so Update stays idle.
            if (!player || !body || !Art || !Art.ReturnCrystal || !IslandTravelMemory.TryRead(SyncedPlayerPrefs.GetString(saveKey, ""), out memory))
            {
                Debug.LogWarning("Crystal travel is unavailable; unsupported save data is preserved.", this);
                yield break;
            }
            yield return null;
            // Every transform in the player's scene, inactive ones included; the name lookups
            // below search this array, so the first match wins.
            var roots = gameObject.scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<Transform>(true)).ToArray();
            homeCrystal = roots.FirstOrDefault(t => t.name == "GreatCrystal_02_a");
            if (!homeCrystal) { Debug.LogWarning("Haven crystal landmark was not found; travel is unavailable.", this); yield break; }
            emberStreamer = roots.Select(t => t.GetComponent<EmberreachSceneStreamer>()).FirstOrDefault(t => t);
            if (emberStreamer) emberStreamer.BindTravellingPlayer(transform);
            // Residents are gathered once here; the party checks in Transition and the Glimmer
            // lookup only consider these.
            residents = roots.Select(t => t.GetComponent<DragonetteRecoveryController>()).Where(r => r).ToArray();
            // Markers live under one root moved into the player's scene, nested under a top-level
            // object named Generated when one exists.
            markerRoot = new GameObject("CrystalTravel").transform;
            SceneManager.MoveGameObjectToScene(markerRoot.gameObject, gameObject.scene);
            var generated = roots.FirstOrDefault(t => t.name == "Generated" && t.parent == null);
            if (generated) markerRoot.SetParent(generated, false);
            // 9 units along world +X from the crystal, which is inside the 10-unit AtHomeCrystal
            // radius, so arriving home leaves the player able to use the home crystal again.
            homeLanding = homeCrystal.position + Vector3.right * 9f;
            // Entrance teleports are those tagged ForestCrystal more than 10 units from the home
            // crystal. Each gets a cave-styled crystal at its grounded MainReturnDestinationName
            // object; an entrance whose destination cannot be grounded gets no marker.
            foreach (var entrance in roots.Select(t => t.GetComponent<Teleport>()).Where(t => t && t.CompareTag("ForestCrystal") && Vector3.Distance(t.transform.position, homeCrystal.position) > 10f))
            {
                var destination = roots.FirstOrDefault(t => t.name == entrance.MainReturnDestinationName);
                if (destination && TryGround(destination.position, out var ground)) caveEntranceMarkers.Add(CreateCrystal(ground, RememberedDestination.CrystalCave));
            }
            // Iterates every enum value, CrystalCave included; only the two named destinations can
            // take a scene waypoint, but any value can gain a streamer.
            foreach (RememberedDestination id in System.Enum.GetValues(typeof(RememberedDestination)))
            {
                var sceneWaypoint = roots.FirstOrDefault(t => t.name == id.ToString());
                // Only Birchrest and Pinewatch take their targets from scene objects. The others
                // come from site assets, and Cloudfern from Update.
                if (sceneWaypoint && (id == RememberedDestination.Birchrest || id == RememberedDestination.Pinewatch)) targets[id] = sceneWaypoint.position;
                var streamer = roots.Select(t => t.GetComponent<IslandSceneStreamer>()).FirstOrDefault(t => t && t.AdminSceneName == id.ToString());
                if (streamer) streamers[id] = streamer;
            }
            var bamboohush = Resources.Load<BamboohushSites>("BamboohushSites");
            // Bamboohush uses Point(1) and Emberreach uses Point(0) of their site assets.
            if (bamboohush && bamboohush.IsValid) targets[RememberedDestination.Bamboohush] = bamboohush.Point(1);
            var lagoonveil = Resources.Load<LagoonveilSites>("LagoonveilSites");
            var lagoonLagoon = lagoonveil ? lagoonveil.For(LagoonveilExperience.HiddenLagoon) : null;
            // The last point of the HiddenLagoon list is used.
            if (lagoonLagoon != null && lagoonLagoon.points.Length > 0) targets[RememberedDestination.Lagoonveil] = lagoonLagoon.points[lagoonLagoon.points.Length - 1];
            var keepsakes = Resources.Load<HavenVolcanoKeepsakeSites>("HavenVolcanoKeepsakeSites");
            if (keepsakes && keepsakes.IsValid) targets[RememberedDestination.Emberreach] = keepsakes.Point(0);
            Active = this;
            // Discover returns true when it changed memory; OR-ing the results lets one Save cover
            // all back-filled discoveries and skips writing when all were already known.
            var migrate = false;
            if (DradeRa.Missions.MissionTimelineController.IsComplete("gale-island-cat")) migrate |= memory.Discover(RememberedDestination.Birchrest);
            if (DradeRa.Missions.MissionTimelineController.IsComplete("fern-moonlight-recovery")) migrate |= memory.Discover(RememberedDestination.Pinewatch);
            // If the occasion state does not parse, these four destinations are not back-filled.
            if (HavenOccasionsState.TryRead(DradeRaSave.LoadHavenOccasionsState(), out var state))
            {
                if (state.Bamboohush.Has(BamboohushExperience.Landing)) migrate |= memory.Discover(RememberedDestination.Bamboohush);
                if (state.Lagoonveil.Has(LagoonveilExperience.HiddenLagoon)) migrate |= memory.Discover(RememberedDestination.Lagoonveil);
                if (state.Cloudfern.Arrived) migrate |= memory.Discover(RememberedDestination.Cloudfern);
                if (state.WarmMountain.LearnedApproach) migrate |= memory.Discover(RememberedDestination.Emberreach);
            }
            if (migrate) Save();
        }

        void Update()
        {
            if (!OwnsCurrentSave || Active != this) return;
            // Scans every 0.5 s of unscaled time, so it keeps running at timeScale 0, and is
            // skipped during travel.
            if (Time.unscaledTime >= nextScan && !Busy)
            {
                nextScan = Time.unscaledTime + 0.5f;
                // The Cloudfern target follows the active expedition every scan, but a marker
                // already placed stays put, because RefreshMarkers only toggles existing markers.
                if (CloudfernExpedition.Active) targets[RememberedDestination.Cloudfern] = CloudfernExpedition.Active.AdminLandingPoint;
                RefreshMarkers();
            }
            // All the input gates are checked before TryClaimContextAction, so the context action
            // is claimed only when the press will be used; Interact then re-checks CanInteract.
            if (!Busy && !DradeRaplayHud.IsPointerOverlayOpen && !MissionTimelineController.BlocksContextInput && !DradeRaplayHud.MenuTransitionBlocksInput && DradeRaControls.ContextActionPressed && DradeRaplayHud.TryClaimContextAction(this)) Interact();
        }

        /// <summary>
        /// CrystalCave is ready when its scene is loaded and Emberreach when its streamer's detail
        /// is loaded; any other destination is ready when it has no streamer or its streamer
        /// reports ready.
        /// </summary>
        bool DetailReady(RememberedDestination id) =>
            id == RememberedDestination.CrystalCave ? SceneManager.GetSceneByName("CrystalCave").isLoaded
            : id == RememberedDestination.Emberreach ? emberStreamer && emberStreamer.DetailLoaded
            : !streamers.TryGetValue(id, out var streamer) || streamer.AdminDetailReady;

        /// <summary>
        /// CrystalCave needs at least one entrance marker and the scene in the build. Others need a
        /// target plus either a streamer or membership in the three fixed destinations; Bamboohush
        /// with a target but no streamer is unavailable.
        /// </summary>
        public bool IsAvailable(RememberedDestination id) => id == RememberedDestination.CrystalCave ? caveEntranceMarkers.Count > 0 && Application.CanStreamedLevelBeLoaded("CrystalCave") : targets.ContainsKey(id) && (id == RememberedDestination.Birchrest || id == RememberedDestination.Pinewatch || id == RememberedDestination.Emberreach || streamers.ContainsKey(id));

        void RefreshMarkers()
        {
            foreach (var target in targets)
            {
                var ready = DetailReady(target.Key);
                if (markers.TryGetValue(target.Key, out var marker))
                {
                    // Existing markers follow detail readiness but are never moved.
                    marker.gameObject.SetActive(ready); continue;
                }
                if (!ready) continue;
                var found = false;
                Vector3 ground = default;
                // Nine offsets in order: 4 units in each cardinal direction, then 8, then the
                // target itself. The first that grounds and passes the clearance test wins; if
                // none does, no marker or anchor is made and the next scan retries.
                var candidates = new[] { Vector3.right * 4f, Vector3.left * 4f, Vector3.forward * 4f, Vector3.back * 4f, Vector3.right * 8f, Vector3.left * 8f, Vector3.forward * 8f, Vector3.back * 8f, Vector3.zero };
                foreach (var offset in candidates)
                    if (TryGround(target.Value + offset, out ground) && MarkerHasClearance(ground)) { found = true; break; }
                if (found)
                {
                    markers.Add(target.Key, CreateCrystal(ground, target.Key));
                    landingAnchors[target.Key] = ground;
                }
            }
        }

        // Keep floor-level crossings and footbridges reachable. The player capsule
        // is still clearance-tested later, immediately before travel commits.
        static bool MarkerHasClearance(Vector3 ground) =>
            !Physics.CheckCapsule(ground + Vector3.up * 0.75f, ground + Vector3.up * 1.8f, 0.65f, ~0, QueryTriggerInteraction.Ignore);

        /// <summary>
        /// Instantiates under markerRoot, scales so the combined renderer height becomes 1.8 units,
        /// then lifts it so its lowest point sits on ground.y; a 0.9-unit-tall prefab is scaled by
        /// 2. The prefab must contain at least one Renderer, since the first is indexed.
        /// </summary>
        Transform CreateCrystal(Vector3 ground, RememberedDestination destination)
        {
            var art = Instantiate(Art.Crystal(destination), ground, Quaternion.identity, markerRoot);
            art.name = IslandTravelArt.DisplayName(destination) + " Return Crystal";
            var renderers = art.GetComponentsInChildren<Renderer>();
            var bounds = renderers[0].bounds;
            foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
            // The 0.1 floor keeps a nearly flat prefab from producing a huge scale.
            art.transform.localScale *= 1.8f / Mathf.Max(0.1f, bounds.size.y);
            // Renderer bounds are in world space, so they are measured again after scaling before
            // the vertical shift.
            bounds = renderers[0].bounds;
            foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
            art.transform.position += Vector3.up * (ground.y - bounds.min.y);
            // A property block tints each renderer without new material instances; several colour
            // property names are set so shaders using either naming pick up the tint.
            var block = new MaterialPropertyBlock();
            var colour = IslandTravelArt.Colour(destination);
            block.SetColor("_BaseColor", colour);
            block.SetColor("_Color", colour);
            block.SetColor("_EmissionColor", colour * 1.5f);
            // With no GemMaterial assigned every renderer is tinted; otherwise only those using
            // the gem or rune material.
            foreach (var renderer in renderers)
                if (!Art.GemMaterial || renderer.sharedMaterial == Art.GemMaterial || renderer.sharedMaterial == Art.RuneMaterial) renderer.SetPropertyBlock(block);
            // Disabled colliders keep the marker out of the ground raycasts and capsule overlap
            // tests used for landing and clearance.
            foreach (var collider in art.GetComponentsInChildren<Collider>()) collider.enabled = false;
            return art.transform;
        }

        /// <summary>
        /// Standing on ground, not swimming or flying, game not paused, and at the home crystal or
        /// at a return crystal.
        /// </summary>
        bool CanInteract => OwnsCurrentSave && !Busy && !MissionTimelineController.BlocksContextInput && player && player.IsOnGround && !player.IsSwimming && !player.IsFlying && Time.timeScale > 0f && (AtHomeCrystal || AtReturnCrystal);
        /// <summary>
        /// Returns false with no side effects when gated. The cave entrance is checked before an
        /// island marker; the selector opens even when nothing new is discovered.
        /// </summary>
        public bool Interact()
        {
            if (!CanInteract) return false;
            if (AtCaveEntrance && memory.Discover(RememberedDestination.CrystalCave)) Save();
            else if (NearbyIsland is RememberedDestination island && memory.Discover(island)) Save();
            DradeRaplayHud.OpenCrystalSelector();
            return true;
        }

        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (!CanInteract) return false;
            // Reaching the island branch implies NearbyIsland has a value, since CanInteract needs
            // home, cave entrance or a nearby island.
            var thread = AtHomeCrystal ? "Haven crystal" : AtCaveEntrance ? "Crystal Cave · Entrance crystal" : IslandTravelArt.DisplayName(NearbyIsland.Value) + " · " + IslandTravelArt.Symbol(NearbyIsland.Value);
            var action = AtHomeCrystal ? "Remembered paths" : AtCaveEntrance ? "Explore Crystal Cave" : Has(NearbyIsland.Value) ? "Return to Haven" : "Awaken return crystal";
            prompt = new GameplayHudPrompt(thread, Notice, DradeRaControls.ContextActionLabel, action, 148, new Color(.40f, .80f, 1f));
            return true;
        }

        void Save()
        {
            // Writes nothing after a save switch, so another slot's data is not overwritten with
            // this memory.
            if (!OwnsCurrentSave) return;
            // Stores the JSON, marks progress, then flushes the preferences.
            SyncedPlayerPrefs.SetString(saveKey, memory.ToJson());
            DradeRaSave.MarkProgress();
            SyncedPlayerPrefs.Save();
        }

        /// <summary>
        /// A null destination means home and needs AtReturnCrystal. Choosing CrystalCave while at
        /// an entrance skips the home-crystal and awakening requirements; every named destination
        /// still needs Has and IsAvailable. A rejected request returns silently with no Notice.
        /// </summary>
        public void Travel(RememberedDestination? destination)
        {
            bool crystalCave = destination == RememberedDestination.CrystalCave && AtCaveEntrance;
            if (!OwnsCurrentSave || Busy || MissionTimelineController.IsModalOpen || !player.IsOnGround || (destination.HasValue && (!crystalCave && (!AtHomeCrystal || !PathsAwakened) || !Has(destination.Value) || !IsAvailable(destination.Value))) || (!destination.HasValue && !AtReturnCrystal)) return;
            DradeRaplayHud.CloseCrystalSelector();
            StartCoroutine(Transition(destination));
        }

        /// <summary>
        /// Requires a resident named Glimmer with a saved residence, following, unassigned, not
        /// traversing a tree and within 9 units, while paths are not yet awakened.
        /// </summary>
        public bool CanLearnWithGlimmer => OwnsCurrentSave && !MissionTimelineController.BlocksContextInput && AtHomeCrystal && player.IsOnGround && !PathsAwakened && !IsLearningPaths && residents.Any(r => r.Identity && r.Identity.DisplayName == "Glimmer" && r.HasSavedResidence && r.State == DragonetteRecoveryState.ResidentFollowing && !r.HasActiveAssignment && !r.IsTreeTraversalActive && Vector3.Distance(r.transform.position, transform.position) < 9f);
        public void LearnWithGlimmer() { if (!CanLearnWithGlimmer) return; DradeRaplayHud.CloseCrystalSelector(); StartCoroutine(SharedAttunement()); }
        /// <summary>
        /// Uses the first resident named Glimmer. The player must stay 4 seconds of scaled time at
        /// the home crystal with Glimmer; any frame failing the checks ends the attempt, which then
        /// has to start over.
        /// </summary>
        IEnumerator SharedAttunement()
        {
            var glimmer = residents.First(r => r.Identity && r.Identity.DisplayName == "Glimmer");
            IsLearningPaths = true;
            try
            {
                var expireAt = Time.time + 4f;
                Notice = "Stay beside the crystal with Glimmer and watch its light.";
                var social = glimmer.GetComponent<DragonetteSocialActivityPresentation>();
                if (social) social.ShowOccasionResponse("These crystals remember familiar places. Watch their light with me.", 5f);
                while (Time.time < expireAt)
                {
                    // Pausing at timeScale 0 ends the attempt here rather than stalling the
                    // scaled-time timer.
                    if (!OwnsCurrentSave || !AtHomeCrystal || !player.IsOnGround || Time.timeScale <= 0f || MissionTimelineController.IsModalOpen || !glimmer || glimmer.State != DragonetteRecoveryState.ResidentFollowing || Vector3.Distance(glimmer.transform.position, transform.position) > 9f)
                    {
                        Notice = "Return with Glimmer when you are ready to share the crystal's light."; yield break;
                    }
                    yield return null;
                }
                // Awaken returns true when it changed state, and only then is memory saved.
                if (memory.Awaken()) Save();
                Notice = "The crystals remember your journeys. Familiar places are connected to Haven.";
                var learnedPresentation = glimmer.GetComponent<DragonetteSocialActivityPresentation>();
                if (learnedPresentation) learnedPresentation.ShowOccasionResponse("Now the way home can always find us. The small crystals remember places you've reached.", 7f);
            }
            finally { IsLearningPaths = false; }
        }

        IEnumerator Transition(RememberedDestination? destination)
        {
            // Snapshots the key and slot so a save switch during the waits below is detected
            // before anything moves.
            string key = saveKey;
            int originalSlot = slot;
            // These checks run before Busy is set and outside the try, so exiting here leaves
            // nothing to restore.
            if (!player.IsOnGround || HavenJourneyPartyController.HasActiveStory()) { Notice = "Finish your current activity and gather on dry ground first."; yield break; }
            var partyOwner = HavenJourneyPartyController.Active;
            if (partyOwner && (partyOwner.IsCampActivityActive || partyOwner.IsPractisingSwimming || partyOwner.IsReturningFromSwimmingPractice)) { Notice = "Finish the shared activity before using the crystal."; yield break; }
            // Friends are the residents following now; each must be following, unassigned, not
            // traversing, not carried, and within 18 units.
            var friends = residents.Where(r => r.IsFollowingPlayer).ToArray();
            if (friends.Any(r => r.State != DragonetteRecoveryState.ResidentFollowing || r.HasActiveAssignment || r.IsTreeTraversalActive || r.IsCarriedByPlayer || Vector3.Distance(r.transform.position, transform.position) > PartyRange)) { Notice = "Wait for your travelling friends to gather beside the crystal."; yield break; }
            if (partyOwner)
            {
                // Each companion in the party state must match a friend whose DisplayName equals
                // the companion's enum name.
                if (!partyOwner.OwnsCurrentSave || partyOwner.State.Companions.Any(f => !friends.Any(r => r.Identity && r.Identity.DisplayName == f.ToString()))) { Notice = "Wait for every invited friend to join you."; yield break; }
            }
            cancelRequested = false;
            Busy = true;
            // Constraints are saved for the finally block, then the body is stopped and frozen for
            // the length of the trip.
            var originalConstraints = body.constraints;
            body.linearVelocity = Vector3.zero;
            body.constraints = RigidbodyConstraints.FreezeAll;
            IslandSceneStreamer held = null;
            // These flags tell the finally block which holds and loads this trip took.
            bool enteredCave = false, committed = false, emberHeld = false;
            try
            {
                Notice = "Opening the path…";
                if (destination == RememberedDestination.Emberreach)
                {
                    // Holds the streamer first, then waits up to 120 real seconds. The wait also
                    // ends on a pause, a save switch or a cancel; leaving it with detail still
                    // unloaded takes the load-failure exit.
                    if (!emberStreamer || !emberStreamer.TryHoldForActivity(this)) { Notice = "The volcanic route is busy or unavailable."; yield break; }
                    emberHeld = true;
                    var end = Time.realtimeSinceStartup + LoadingTimeout;
                    while (!emberStreamer.DetailLoaded && Time.realtimeSinceStartup < end && OwnsCurrentSave && !cancelRequested && !DradeRaplayHud.IsGameplayPaused) yield return null;
                    if (cancelRequested) { Notice = "The path was cancelled."; yield break; }
                    if (!emberStreamer.DetailLoaded) { Notice = "Emberreach could not finish loading. You are safely where you started."; yield break; }
                }
                if (destination == RememberedDestination.CrystalCave)
                {
                    var cave = SceneManager.GetSceneByName("CrystalCave");
                    if (!cave.isLoaded)
                    {
                        if (!Application.CanStreamedLevelBeLoaded("CrystalCave")) { Notice = "The cave is unavailable. You are safely where you started."; yield break; }
                        var operation = SceneManager.LoadSceneAsync("CrystalCave", LoadSceneMode.Additive);
                        if (operation == null) { Notice = "The cave could not load."; yield break; }
                        // Set only when this trip started the load, so the finally block unloads
                        // the cave only if this trip loaded it and never committed.
                        enteredCave = true;
                        yield return operation;
                        cave = SceneManager.GetSceneByName("CrystalCave");
                    }
                    // Arrival is the MeshCollider named Walkable Floor under Dry Threshold; the
                    // target is its bounds centre pushed 20% of its depth along +Z, so 10 units
                    // deep gives 2 units forward.
                    var arrival = cave.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<Transform>()).Where(t => t.name == "Dry Threshold").SelectMany(t => t.GetComponentsInChildren<MeshCollider>()).FirstOrDefault(c => c.name == "Walkable Floor");
                    if (!arrival) { Notice = "The cave's dry arrival area is unavailable."; yield break; }
                    targets[RememberedDestination.CrystalCave] = arrival.bounds.center + Vector3.forward * arrival.bounds.size.z * 0.2f;
                }
                if (destination.HasValue && streamers.TryGetValue(destination.Value, out held))
                {
                    if (!held.TryHoldForActivity(this)) { Notice = "That route is busy. Try again shortly."; yield break; }
                    var end = Time.realtimeSinceStartup + LoadingTimeout;
                    while (held && !held.AdminDetailReady && Time.realtimeSinceStartup < end && OwnsCurrentSave && !cancelRequested && !DradeRaplayHud.IsGameplayPaused) yield return null;
                    if (cancelRequested) { Notice = "The path was cancelled."; yield break; }
                    if (!held || !held.AdminDetailReady) { Notice = "The island could not load. You are safely where you started."; yield break; }
                }
                if (cancelRequested || DradeRaplayHud.IsGameplayPaused) { Notice = "The path was cancelled. Choose it again when you are ready."; yield break; }
                // A save switch during the waits ends the trip with no message.
                if (!OwnsCurrentSave || key != DradeRaSave.IslandTravelMemoryKey || originalSlot != DradeRaSave.ActiveSlotIndex) yield break;
                // Revalidates the party after the waits: the same followers in the same order,
                // each still meeting the gathering checks, and every invited companion present.
                if (!residents.Where(r => r.IsFollowingPlayer).SequenceEqual(friends) || friends.Any(r => r.State != DragonetteRecoveryState.ResidentFollowing || r.HasActiveAssignment || r.IsTreeTraversalActive || Vector3.Distance(r.transform.position, transform.position) > PartyRange) || (partyOwner && (!partyOwner.OwnsCurrentSave || partyOwner.State.Companions.Any(f => !friends.Any(r => r.Identity && r.Identity.DisplayName == f.ToString()))))) { Notice = "Your travelling party changed. Gather together and choose the path again."; yield break; }
                // Syncs physics so the raycasts and overlap tests below see transforms moved
                // during the waits.
                Physics.SyncTransforms();
                // Refreshing here lets a destination whose detail just loaded get its marker and
                // anchor before the landing is chosen.
                RefreshMarkers();
                var landingOnTarget = destination.HasValue ? (landingAnchors.TryGetValue(destination.Value, out var anchor) ? anchor : targets[destination.Value]) : homeLanding;
                // Holds each placed arrival with its radius so later arrivals keep clear of it.
                var reserved = new List<(Vector3 position, float radius)>();
                var friendTargets = new Vector3[friends.Length];
                // The player is placed first: five spots around the target, then the ring search.
                if (!TryLanding(transform, landingOnTarget, reserved, out var landing) && !TryNearbyLanding(transform, landingOnTarget, reserved, 0, out landing)) { Notice = "The arrival area is obstructed. Please try again later."; yield break; }
                reserved.Add((landing, BodyRadius(transform)));
                for (int i = 0; i < friends.Length; i++)
                {
                    // The widest horizontal renderer extent over all friends plus 1, at least 4; a
                    // friend with no renderers counts as 2, giving 4.
                    float footprint = Mathf.Max(4f, friends.Max(r => r.GetComponentsInChildren<Renderer>().Select(x => Mathf.Max(x.bounds.size.x, x.bounds.size.z)).DefaultIfEmpty(2f).Max()) + 1f);
                    // Staggered rows behind the player along world axes: i=0 at (-f,0,-f), i=1 at
                    // (f,0,-f), i=2 at (-f,0,-2f).
                    Vector3 offset = new Vector3(i % 2 == 0 ? -footprint : footprint, 0f, -(i / 2 + 1) * footprint);
                    // The fallback ring search is centred on the player's landing, with each
                    // friend's index turning its starting angle.
                    if (!TryLanding(friends[i].transform, landing + offset, reserved, out friendTargets[i]) && !TryNearbyLanding(friends[i].transform, landing, reserved, i, out friendTargets[i])) { Notice = "There is not enough clear landing space for everyone."; yield break; }
                    reserved.Add((friendTargets[i], BodyRadius(friends[i].transform)));
                }
                // Validation is complete.
                IsCommittingParty = true;
                // Friends' starting positions, kept so a failed commit can move earlier friends
                // back.
                var previous = friends.Select(f => f.transform.position).ToArray();
                for (int i = 0; i < friends.Length; i++)
                {
                    if (!friends[i].TryCommitCrystalTravel(this, friendTargets[i]))
                    {
                        // Moves already-committed friends back through the same call; its results
                        // are not checked.
                        for (int rollBack = 0; rollBack < i; rollBack++) friends[rollBack].TryCommitCrystalTravel(this, previous[rollBack]);
                        Notice = "A friend is not ready to travel. Gather together and try again.";
                        yield break;
                    }
                }
                // The player moves only after every friend has committed.
                player.AdminRelocate(landing);
                // A committed trip keeps a cave it loaded; the finally block checks this.
                committed = true;
                var cloud = SceneManager.GetSceneByName("CrystalCave");
                // When the cave scene is loaded, its lights and atmosphere are switched on only if
                // the cave is the destination; any other arrival restores the atmosphere and
                // unloads the cave.
                if (cloud.isLoaded)
                {
                    bool show = destination == RememberedDestination.CrystalCave;
                    var roots = cloud.GetRootGameObjects();
                    foreach (var root in roots)
                        foreach (var lightRoot in root.GetComponentsInChildren<Transform>(true).Where(t => t.CompareTag("CaveLights")))
                            foreach (Transform effect in lightRoot) effect.gameObject.SetActive(show);
                    foreach (var root in roots) foreach (var tuner in root.GetComponentsInChildren<CaveSceneTuner>(true)) { if (show) tuner.ApplyCaveAtmosphere(); else tuner.RestoreAtmosphere(); }
                    if (!show) SceneManager.UnloadSceneAsync(cloud);
                }
                partyOwner?.ResetAfterCrystalTravel();
                Physics.SyncTransforms();
                Notice = destination.HasValue ? "Welcome back to " + IslandTravelArt.DisplayName(destination.Value) + "." : "Welcome home.";
                Debug.Log("ISLAND_CRYSTAL_TRAVEL destination=" + (destination?.ToString() ?? "Haven") + " companions=" + friends.Length + " missionReceiptsGranted=False");
                // One frame passes before the finally block restores the body.
                yield return null;
            }
            finally
            {
                // Runs on success and on every early exit: releases holds, unloads an uncommitted
                // cave load, restores the body's constraints with zero velocity, clears Busy and
                // forces a marker scan.
                if (emberHeld && emberStreamer) emberStreamer.ReleaseActivity(this);
                if (enteredCave && !committed && SceneManager.GetSceneByName("CrystalCave").isLoaded) SceneManager.UnloadSceneAsync("CrystalCave");
                IsCommittingParty = false;
                if (held) held.ReleaseActivity(this);
                if (body) { body.constraints = originalConstraints; body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                Busy = false; nextScan = 0f;
            }
        }

        /// <summary>
        /// Terrain, or a mesh collider named Walkable Floor or Native coastal arch, or whose mesh
        /// name contains Ground or Terrain ignoring case.
        /// </summary>
        static bool IsGroundSurface(Collider collider) => collider is TerrainCollider || (collider is MeshCollider mesh && mesh.sharedMesh && (collider.name == "Walkable Floor" || collider.name == "Native coastal arch" || mesh.sharedMesh.name.IndexOf("Ground", System.StringComparison.OrdinalIgnoreCase) >= 0 || mesh.sharedMesh.name.IndexOf("Terrain", System.StringComparison.OrdinalIgnoreCase) >= 0));
        /// <summary>
        /// Casts 300 units down from 150 above the target, keeping ground surfaces above y 10.5
        /// with normal y over 0.8 (slopes under about 37°), not under water and not on a creature.
        /// The hit nearest the target's height wins, so on stacked surfaces the closest level is
        /// used.
        /// </summary>
        static bool TryGround(Vector3 target, out Vector3 ground)
        {
            ground = default;
            var hits = Physics.RaycastAll(target + Vector3.up * 150f, Vector3.down, 300f, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => IsGroundSurface(h.collider) && h.point.y > 10.5f && h.normal.y > 0.8f && (!LocalWaterSurface.TryGetSurfaceAt(h.point + Vector3.up * 0.05f, out var water) || water <= h.point.y + 0.05f) && !h.collider.GetComponentInParent<DragonetteRecoveryController>() && !h.collider.GetComponentInParent<WowDragonController>())
                .OrderBy(h => Mathf.Abs(h.point.y - target.y)).ToArray();
            if (hits.Length == 0) return false;
            ground = hits[0].point; return true;
        }
        /// <summary>
        /// Largest horizontal half-extent of enabled solid colliders, at least 0.4; 0.6 when there
        /// are none.
        /// </summary>
        static float BodyRadius(Transform actor)
        {
            var colliders = actor.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToArray();
            if (colliders.Length == 0) return 0.6f;
            var bounds = colliders[0].bounds;
            foreach (var collider in colliders) bounds.Encapsulate(collider.bounds);
            return Mathf.Max(0.4f, Mathf.Max(bounds.extents.x, bounds.extents.z));
        }
        /// <summary>
        /// Tries 3 units forward, back, right and left of the target, then the target itself.
        /// </summary>
        static bool TryLanding(Transform actor, Vector3 target, List<(Vector3 position, float radius)> reserved, out Vector3 point)
        {
            foreach (var offset in new[] {Vector3.forward*3f, Vector3.back*3f, Vector3.right*3f, Vector3.left*3f, Vector3.zero})
                if (TryLandingCandidate(actor, target + offset, reserved, out point)) return true;
            point = default;
            return false;
        }
        /// <summary>
        /// Up to 60 candidates: 5 rings at 4, 7, 10, 13 and 16 units, with 12 directions 30° apart,
        /// turned 120° per companion index so index 1 starts at 120°.
        /// </summary>
        static bool TryNearbyLanding(Transform actor, Vector3 arrival, List<(Vector3 position, float radius)> reserved, int companionIndex, out Vector3 point)
        {
            for (int ring = 0; ring < 5; ring++)
                for (int side = 0; side < 12; side++)
                {
                    float angle = (side * 30f + companionIndex * 120f) * Mathf.Deg2Rad, distance = 4f + ring * 3f;
                    Vector3 offset = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * distance;
                    if (TryLandingCandidate(actor, arrival + offset, reserved, out point)) return true;
                }
            point = default; return false;
        }
        /// <summary>
        /// Grounds the target, rejects it if horizontally closer than both radii plus 0.30 to any
        /// reserved spot, then tests a capsule of the actor's size for overlaps with anything not
        /// part of the actor.
        /// </summary>
        static bool TryLandingCandidate(Transform actor, Vector3 target, List<(Vector3 position, float radius)> reserved, out Vector3 point)
        {
            point = default;
            if (!TryGround(target, out var floor)) return false;
            var colliders = actor.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToArray();
            // With no solid colliders a 2-unit cube one unit above the pivot stands in, giving
            // radius 1 and height 2.
            var bounds = colliders.Length > 0 ? colliders[0].bounds : new Bounds(actor.position + Vector3.up, Vector3.one * 2f);
            foreach (var collider in colliders) bounds.Encapsulate(collider.bounds);
            float radius = Mathf.Max(0.4f, Mathf.Max(bounds.extents.x, bounds.extents.z)), height = Mathf.Max(radius * 2f, bounds.size.y);
            if (reserved.Any(other => Vector3.ProjectOnPlane(floor - other.position, Vector3.up).magnitude < radius + other.radius + 0.30f)) return false;
            // The capsule spans from 0.08 to height plus 0.08 above the floor.
            var bottom = floor + Vector3.up * (radius + 0.08f);
            var top = floor + Vector3.up * (height - radius + 0.08f);
            if (Physics.OverlapCapsule(bottom, top, radius, ~0, QueryTriggerInteraction.Ignore).Any(c => !c.transform.IsChildOf(actor))) return false;
            // The dragon is raised by the gap from its pivot to its collider bottom plus 0.08, so
            // a pivot 1.2 above that bottom lands 1.28 above the floor; other actors sit 0.025
            // above.
            point = floor + Vector3.up * (actor.GetComponent<WowDragonController>() ? Mathf.Max(0, actor.position.y - bounds.min.y) + 0.08f : 0.025f);
            return true;
        }
        void OnApplicationQuit() { quitting = true; }
        /// <summary>
        /// Destroys the marker root; only the Active instance unloads the cave, and that is skipped
        /// while quitting or outside play mode.
        /// </summary>
        void OnDestroy()
        {
            if (markerRoot) Destroy(markerRoot.gameObject);
            if (Active == this)
            {
                // Do not leave a sibling scene staged after its owner unloads.
                if (!quitting && Application.isPlaying && SceneManager.GetSceneByName("CrystalCave").isLoaded) SceneManager.UnloadSceneAsync("CrystalCave");
                Active = null;
            }
        }
    }
}
