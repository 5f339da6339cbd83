/*
 * Runs a once-a-year scripted evening outing whose progress lives in a per-save record, read under
 * a scoped key and written only while this component still owns the current save. Planning marks
 * the year's evening; BeginVisit reserves the cat and starts a gathering phase that Update drives
 * until all seven dragonettes are reserved, then the Travel coroutine fades out, holds the island
 * streamer, teleports everyone and fades back in. During a visit Update moves the cat, keeps the
 * friends near the current target and times each "sharing" moment, and the saved step advances
 * when a moment finishes. A lantern house can be entered and left through a separate fade
 * coroutine. Leave undoes whatever phase is running and releases every reservation. The flags
 * travelling, gathering, visiting and insideHouse are shared by all of these paths, and the fade
 * value is drawn by OnGUI.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Community;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Environments;
using DradeRa.Missions;
using DradeRa.Persistence;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Halloween {
/// <summary>
/// Only one instance may own the event; the first to wake claims the static Active, and the class
/// also supplies HUD prompts.
/// </summary>
public sealed class HalloweenEvening : MonoBehaviour, IGameplayHudSource {
    public const string SaveKey = "DradeRa.HalloweenEvening.V1";
    /// <summary>
    /// Indexed by step - 3 for steps 3 to 9, with the same index used for friends, contributions
    /// and contributionsMade, so the inspector order of those arrays must match this list.
    /// </summary>
    static readonly string[] Actions = {
        "Ring the wind bell with Gale", "Find the fragrant leaves with Rosie", "Light the welcome lantern with Glimmer",
        "Brace the porch rail with Blaze", "Fill the welcoming water bowl with Tide",
        "Fit the little welcome sign with Violet", "Greet the lonely visitor with Fern"
    };
    /// <summary>
    /// Uses the same step - 3 indexing as Actions and appears both as the friend's spoken response
    /// and as the HUD message for that step.
    /// </summary>
    static readonly string[] Stories = {
        "Gale: That tapping sounds fierce… oh! Just the wind bell. Shall we answer it?",
        "Rosie: Moonlight found these leaves. Their scent belongs to this garden, not a monster.",
        "Glimmer: An old story says a lantern can mean: you are welcome here.",
        "Blaze: I'll hold the loose rail while you fit it. We can be brave together.",
        "Tide: Even a mysterious visitor deserves a welcoming bowl and a quiet place.",
        "Violet: Let's make a sign so nobody has to wonder whether they belong.",
        "Fern: Moonlight trusts our visitor. We can leave space and let them come closer."
    };

    [SerializeField] Transform player;
    [SerializeField] DragonetteRecoveryController[] friends;
    [SerializeField] GameObject houseInterior;
    [SerializeField] Transform houseEntrance, interiorLanding, interiorExit, interiorWelcome, interiorCat;
    [SerializeField] CabinCat moonlight;
    /// <summary>
    /// guestPlaces pairs by index with friends as landing spots, catTrail holds the three clue
    /// points for steps 0 to 2, and contributions holds the seven action sites.
    /// </summary>
    [SerializeField] Transform[] guestPlaces, catTrail, contributions;
    [SerializeField] Transform arrival, door, treats;
    [SerializeField] GameObject ghost, keepsake, treatParcel;
    /// <summary>
    /// Enabled only during night hours, which Update checks every frame.
    /// </summary>
    [SerializeField] Light[] practicals;
    [SerializeField] Animator[] penguins;
    [SerializeField] GameObject[] contributionsMade;
    [SerializeField] IslandSceneStreamer streamer;
    HalloweenEveningState state;
    /// <summary>
    /// scope is the save key the record was read under; Update compares it with the current key to
    /// detect a save switch. feedback is the latest player-facing message.
    /// </summary>
    string scope, feedback = "";
    bool corrupt, travelling, visiting, insideHouse, gathering, catReserved;
    /// <summary>
    /// fade is the 0 to 1 alpha of the black overlay. sharing is -1 when no moment is running;
    /// otherwise it holds the Time.time at which the moment began.
    /// </summary>
    float fade, sharing = -1f, gatherDeadline;
    /// <summary>
    /// Friends that accepted the resident activity during gathering; ReleaseGuests returns and
    /// clears every one of them.
    /// </summary>
    readonly List<DragonetteRecoveryController> reserved = new List<DragonetteRecoveryController>();
    /// <summary>
    /// ghostRest and parcelRest are captured once in Awake. outsideHouse and outsideFacing restore
    /// the player's pose on exit, and returnPoint restores it when a visit ends.
    /// </summary>
    Vector3 departureCentre, returnPoint, catTarget, ghostRest, parcelRest, outsideHouse;
    Quaternion returnRotation, outsideFacing;

    public static HalloweenEvening Active { get; private set; }
    /// <summary>
    /// Returns null whenever ownership fails, so outside callers never act on a corrupt record or
    /// on one from another save.
    /// </summary>
    public HalloweenEveningState State { get { return Owns ? state : null; } }
    bool Owns {
        get {
            // Ownership needs a readable record, an unchanged save scope, and a day/night
            // controller that owns the current save. Every write and every step action is gated on
            // this check.
            return !corrupt && state != null && scope == DradeRaSave.Key(SaveKey)
                && FantasyDayNightController.Active && FantasyDayNightController.Active.OwnsCurrentSave;
        }
    }
    public bool Visiting { get { return visiting; } }
    public bool InsideHouse { get { return insideHouse; } }
    public Transform InteriorWelcome { get { return interiorWelcome; } }
    public Transform InteriorExit { get { return interiorExit; } }
    public Transform InteriorLanding { get { return interiorLanding; } }
    public Transform Player { get { return player; } }
    public string Feedback { get { return feedback; } }
    /// <summary>
    /// Covers only travel and doorway fades, not the gathering phase.
    /// </summary>
    public bool Busy { get { return travelling; } }
    public bool Gathering { get { return gathering; } }
    public int GatheredFriends { get { return reserved.Count; } }
    public bool HouseUnlocked {
        get {
            // The house stays open after any completed celebration, and during an active evening
            // it opens from step 10 onward.
            return Owns && (state.celebrations > 0 || (state.IsActive && state.step >= 10));
        }
    }
    bool InteriorBound {
        get {
            return houseInterior && houseEntrance && interiorLanding && interiorExit
                && interiorWelcome && interiorCat;
        }
    }
    public bool Eligible {
        get {
            // Looks up the home companion lazily when no cat is assigned.
            if (!moonlight) moonlight = CabinCat.MoonlightHomeCompanion;
            return isActiveAndEnabled && Owns && player && moonlight && CabinCat.MoonlightIsHome && friends != null
                && friends.Length == 7 && friends.All(f => f && f.HasSavedResidence);
        }
    }
    /// <summary>
    /// Festival window starts three days before season end and is clamped to day 1, so 28 days per
    /// season gives day 25, and 3 or fewer gives day 1.
    /// </summary>
    public static int FestivalDay(int daysPerSeason) { return Mathf.Max(1, daysPerSeason - 3); }
    public string CalendarSummary {
        get {
            // The owned check comes first, so a corrupt or foreign record shows this notice
            // instead of any date text.
            if (!Owns) return "Halloween record needs attention; existing data has been preserved.";
            var day = FantasyDayNightController.Active;
            if (!day) return "";
            if (state.IsActive) return string.Format("Moonlight's Lantern Night · Year {0} · {1}. No expiry once planned.", state.plannedYear, StepTitle);
            if (state.lastCompletedYear >= day.CalendarDate.Year) return "This year's lantern night is remembered. Another adventure awaits next year.";
            return string.Format("Moonlight's Lantern Night · Autumn {0}–{1}. Celebrate early if you wish.", FestivalDay(day.DaysPerSeason), day.DaysPerSeason);
        }
    }
    public string StepTitle {
        get {
            if (state == null) return "Plan an evening";
            if (state.step < 2) return "Follow Moonlight's clues";
            if (state.step == 2) return "Wait quietly with Moonlight";
            // Steps 3 to 9 map to Actions; for example, step 5 gives Actions[2], the lantern task.
            if (state.step <= 9) return Actions[state.step - 3];
            if (state.step == 10) return "Welcome the ghost dragon";
            return "Penguins' treat gathering";
        }
    }
    /// <summary>
    /// Picks the current goal point. Active steps 0 to 2 use the cat trail, clamped to its last
    /// point. Steps 3 to 9 use contributions[step - 3]. Step 10 uses the house entrance, or the
    /// interior welcome spot once inside. Step 11 and later, and any inactive record, use the
    /// treats point.
    /// </summary>
    Transform Target {
        get {
            if (state.IsActive && state.step >= 3) {
                if (state.step == 10) return insideHouse ? interiorWelcome : houseEntrance;
                return state.step <= 9 ? contributions[state.step - 3] : treats;
            }
            return state.IsActive
                ? catTrail[Mathf.Min(state.step, catTrail.Length - 1)]
                : treats;
        }
    }

    void Awake() {
        // A second instance logs an error and disables itself without touching Active, which stays
        // with the first owner.
        if (Active && Active != this) {
            Debug.LogError("Duplicate Halloween evening owner", this); enabled = false; return;
        }
        if (!ValidateReferences()) {
            Debug.LogError("Halloween evening needs its actor, seven guests, supported sites, animated hosts and authored art.", this); enabled = false; return;
        }
        Active = this;
        // Load runs before the rest positions are captured and before Refresh, because Refresh
        // reads state.
        Load();
        ghostRest = ghost.transform.position; parcelRest = treatParcel.transform.position;
        Refresh();
    }
    public bool ValidateReferences() {
        // Requires exact counts: seven distinct friends, seven guest places, three trail points,
        // seven contribution sites and markers, at least three lights, and two penguins that have
        // animator controllers.
        return InteriorBound
            && player && arrival && door && treats && ghost && keepsake && treatParcel && streamer
            && friends != null && friends.Length == 7 && friends.All(f => f)
            && friends.Distinct().Count() == 7 && guestPlaces != null && guestPlaces.Length == 7
            && guestPlaces.All(t => t) && catTrail != null && catTrail.Length == 3 && catTrail.All(t => t)
            && contributions != null && contributions.Length == 7 && contributions.All(t => t)
            && contributionsMade != null && contributionsMade.Length == 7 && contributionsMade.All(t => t)
            && practicals != null && practicals.Length >= 3 && practicals.All(l => l)
            && penguins != null && penguins.Length == 2 && penguins.All(a => a && a.runtimeAnimatorController);
    }
    void Start() {
        // Includes inactive children and points each text renderer at its font's own material so
        // the glyphs draw from the font atlas.
        foreach (var text in GetComponentsInChildren<TextMesh>(true))
            if (text.font) text.GetComponent<MeshRenderer>().sharedMaterial = text.font.material;
        Refresh();
    }
    void Load() {
        scope = DradeRaSave.Key(SaveKey);
        // A record that fails to parse sets corrupt, which makes Owns false; the stored string is
        // left as it is because Save then refuses to write.
        corrupt = !HalloweenEveningState.TryRead(SyncedPlayerPrefs.GetString(scope, ""), out state);
        if (corrupt) Debug.LogWarning("Unsupported Halloween evening record preserved without writes", this);
    }
    void Save() {
        // Writes nothing unless ownership holds and the day controller saves its own state first,
        // which keeps the two records together.
        if (!Owns || !FantasyDayNightController.Active.SaveCurrentState()) return;
        SyncedPlayerPrefs.SetString(scope, JsonUtility.ToJson(state)); DradeRaSave.MarkProgress(); SyncedPlayerPrefs.Save();
    }
    public static void ClearProgress() {
        SyncedPlayerPrefs.DeleteKey(DradeRaSave.Key(SaveKey));
        // After the key is deleted, the live instance ends any outing without moving the player,
        // rereads the now-empty record and refreshes its visuals.
        if (Active) { Active.Leave(false); Active.Load(); Active.Refresh(); }
    }

    public bool PlanThisYear() {
        var day = FantasyDayNightController.Active;
        if (!Eligible || !day) { feedback = "Welcome all seven dragon friends and Moonlight home first."; return false; }
        // Plan receives the calendar year and total day count; a false result means this year is
        // already planned or completed.
        if (!state.Plan(day.CalendarDate.Year, day.CalendarDate.TotalDays)) {
            feedback = "This year's evening is already planned or remembered."; return false;
        }
        Save(); feedback = "Your evening is planned. Start whenever everyone is free; it will not expire."; Refresh(); return true;
    }
    public bool BeginVisit() {
        // Checks run cheapest first, then grounding, then proximity, then reservations. The cat is
        // reserved last so that no earlier failure leaves it reserved.
        if (!Eligible || !state.IsActive || travelling || visiting || gathering) { feedback = "Plan the evening first."; return false; }
        var wow = player.GetComponent<WowDragonController>();
        if (!wow || wow.IsFlying || wow.IsSwimming || !wow.IsOnGround) {
            feedback = "Land on dry ground before inviting the family."; return false;
        }
        // Mean position of the seven friends.
        var centre = friends.Select(f => f.transform.position).Aggregate(Vector3.zero, (a, b) => a + b) / friends.Length;
        var atArrival = Vector3.Distance(player.position, arrival.position) <= 65f;
        // Succeeds when the player is within 60 of that centre or within 65 of the arrival point,
        // and only if every friend is within 75 of the centre.
        if ((Vector3.Distance(player.position, centre) > 60f && !atArrival)
            || friends.Any(f => Vector3.Distance(f.transform.position, centre) > 75f)) {
            feedback = "Meet everyone at Haven, or resume beside the Halloween house."; return false;
        }
        // Resuming beside the house loads the shared home sites, because the player's current spot
        // at the house is not a useful place to return to.
        var homes = atArrival ? Resources.Load<CloudfernHomeSites>("CloudfernHomeSites") : null;
        if (atArrival && (!homes || !homes.IsValid)) {
            feedback = "The shared Haven return landing is unavailable."; return false;
        }
        if (friends.Any(f => f.IsFollowingPlayer)) {
            feedback = "Finish the current travelling-party outing and meet everyone at Haven first.";
            return false;
        }
        if (!moonlight.TryBeginSharedOuting(this)) {
            feedback = "Give Moonlight a meal and let him settle before inviting him."; return false;
        }
        // Marks the cat as held so ReleaseGuests ends its shared outing later.
        catReserved = true;
        departureCentre = atArrival ? arrival.position : centre;
        returnPoint = atArrival ? homes.Home : player.position; returnRotation = player.rotation;
        // Gathering gets 120 seconds of scaled time before GatherFriends gives up.
        gathering = true; gatherDeadline = Time.time + 120f; feedback = "Inviting everyone; busy friends can finish what they are doing.";
        return true;
    }
    /// <summary>
    /// Called each frame from Update while gathering. It aborts if the deadline passes or the
    /// player strays more than 70 from the departure point, reserves any friend that can now join,
    /// and keeps reserved friends near the player. Travel starts only once all seven are reserved
    /// and the player is on the ground.
    /// </summary>
    void GatherFriends() {
        if (Time.time > gatherDeadline || Vector3.Distance(player.position, departureCentre) > 70f) {
            feedback = "Your evening is saved. Meet everyone at Haven when ready."; Leave(false); return;
        }
        foreach (var friend in friends) if (!reserved.Contains(friend)
            && friend.CanBeInvitedToActivityTravel
            && friend.TryBeginResidentActivity(this, friend.transform)) reserved.Add(friend);
        foreach (var friend in reserved) friend.HoldWithinResidentActivity(this, player.position);
        if (reserved.Count < 7) return;
        var wow = player.GetComponent<WowDragonController>();
        if (!wow || wow.IsFlying || wow.IsSwimming || !wow.IsOnGround) {
            feedback = "Everyone is ready. Land on dry ground when you are ready to leave.";
            return;
        }
        gathering = false; travelling = true; feedback = "Travelling together…"; StartCoroutine(Travel());
    }
    /// <summary>
    /// The fades use unscaled time, so they continue at zero time scale. The streamer hold is taken
    /// at full black, and every failure path releases guests and clears the fade before it stops.
    /// </summary>
    IEnumerator Travel() {
        float t = 0; while (t < .6f) { fade = t / .6f; yield return null; t += Time.unscaledDeltaTime; }
        fade = 1;
        if (!streamer.TryHoldForActivity(this)) {
            feedback = "Another visit is using Cloudfern. Your evening is saved.";
            ReleaseGuests();
            travelling = false; fade = 0;
            yield break;
        }
        float deadline = Time.realtimeSinceStartup + 25f;
        while (!streamer.AdminDetailReady && Time.realtimeSinceStartup < deadline) yield return null;
        if (!streamer.AdminDetailReady) {
            feedback = "Cloudfern is not ready. Your evening is saved; try again.";
            ReleaseGuests();
            streamer.ReleaseActivity(this);
            travelling = false; fade = 0;
            yield break;
        }
        // Ownership is checked again because the save may have changed during the waits.
        if (!Owns) { ReleaseGuests(); travelling = false; fade = 0; yield break; }
        var day = FantasyDayNightController.Active;
        // Daytime, 5.5 to 18.5, is pushed forward to 19:00 so the visit always happens at night,
        // which also lights the lamps.
        if (day.CurrentHour >= 5.5f && day.CurrentHour < 18.5f) day.SetTimeOfDay(19f);
        // If any friend's landing fails, ReleaseGuests also returns the friends already sent
        // before it.
        for (int i = 0; i < friends.Length; i++) if (!friends[i].TryBeginActivityTravel(this, guestPlaces[i].position)) {
            feedback = "A guest landing is obstructed. Your evening is saved.";
            ReleaseGuests(); streamer.ReleaseActivity(this); travelling = false; fade = 0; yield break;
        }
        MoveBody(player, arrival.position);
        // The cat's first target is the trail point for the saved step, clamped to 2, but it
        // always starts at the first trail point.
        catTarget = catTrail[Mathf.Min(state.step, 2)].position; moonlight.Cat.position = catTrail[0].position;
        // SyncTransforms lets physics queries see the teleports, and the one-second real-time wait
        // lets the scene settle before the fade-in.
        Physics.SyncTransforms(); yield return new WaitForSecondsRealtime(1f);
        visiting = true; travelling = false; feedback = "Follow Moonlight at his own pace."; Refresh();
        t = .6f; while (t > 0) { fade = t / .6f; yield return null; t -= Time.unscaledDeltaTime; }
        fade = 0;
    }
    /// <summary>
    /// Sets the rigidbody and the transform together, and zeroes velocity only on non-kinematic
    /// bodies. It then notifies the DontGoThroughThings component, if present, through its
    /// scene-transition resync.
    /// </summary>
    static void MoveBody(Transform t, Vector3 position) {
        var body = t.GetComponent<Rigidbody>();
        if (body) {
            body.position = position;
            if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
        }
        t.position = position;
        t.GetComponent<DontGoThroughThings>()?.SynchronizeAfterSceneTransition();
    }

    public bool EnterHouse() {
        // All of these conditions must pass: interior wired, house unlocked, no fade or gather in
        // progress, game not paused, no timeline blocking input, and the player within 3.5 of the
        // entrance.
        if (!InteriorBound || !HouseUnlocked || insideHouse || travelling || gathering
            || Time.timeScale <= 0f || MissionTimelineController.BlocksContextInput
            || Vector3.Distance(player.position, houseEntrance.position) > 3.5f) return false;
        var wow = player.GetComponent<WowDragonController>();
        if (!wow || wow.IsFlying || wow.IsSwimming) { feedback = "Settle on the doorstep before entering."; return false; }
        // Partial regroups must not let visible resident friends remain outside
        // after the host reaches the interior through the authored procession.
        if (!visiting && friends.Any(f => f.IsFollowingPlayer)) {
            feedback = "Let your travelling friends settle before visiting the house."; return false;
        }
        // The streamer hold is taken before the outside pose is recorded; CloseInterior releases
        // it again when no visit holds it.
        if (!streamer.TryHoldForActivity(this)) { feedback = "The island is busy; try the door again shortly."; return false; }
        outsideHouse = player.position; outsideFacing = player.rotation;
        travelling = true;
        StartCoroutine(HouseDoorway(true));
        return true;
    }
    public bool ExitHouse() {
        if (!insideHouse || travelling || gathering || Time.timeScale <= 0f
            || MissionTimelineController.BlocksContextInput
            || Vector3.Distance(player.position, interiorExit.position) > 3.5f) return false;
        travelling = true;
        StartCoroutine(HouseDoorway(false));
        return true;
    }
    /// <summary>
    /// Uses 0.35-second fades on each side. Entering shows the interior and lands the player 0.15
    /// above the landing, moving the cat only if it is reserved. It also places the ghost 0.65
    /// above the welcome spot. Leaving goes through CloseInterior.
    /// </summary>
    IEnumerator HouseDoorway(bool enter) {
        float t = 0f;
        while (t < .35f) { fade = t / .35f; yield return null; t += Time.unscaledDeltaTime; }
        fade = 1f;
        if (enter) {
            houseInterior.SetActive(true);
            insideHouse = true;
            MoveBody(player, interiorLanding.position + Vector3.up * .15f);
            player.rotation = interiorLanding.rotation;
            if (catReserved) moonlight.Cat.position = interiorCat.position;
            ghost.transform.position = interiorWelcome.position + Vector3.up * .65f;
            ghost.SetActive(true);
        }
        else CloseInterior(true);
        Physics.SyncTransforms();
        // Resetting sharing cancels any moment that was in progress when the player crossed the
        // doorway.
        sharing = -1f;
        // Holds one frame at full black so the scene changes apply before the fade-in.
        yield return null;
        t = .35f;
        while (t > 0f) { fade = t / .35f; yield return null; t -= Time.unscaledDeltaTime; }
        fade = 0f;
        travelling = false;
        feedback = enter
            ? "Moonlight's reading room is through the stone arch. The front door leads back to your friends."
            : "Back with the family. The penguins are waiting outside.";
    }
    /// <summary>
    /// Does nothing unless the player is inside. The streamer is released only when no visit is
    /// running, because a visit keeps the hold that Travel took.
    /// </summary>
    void CloseInterior(bool movePlayer) {
        if (!insideHouse) return;
        if (movePlayer && player) { MoveBody(player, outsideHouse); player.rotation = outsideFacing; }
        if (catReserved && moonlight) moonlight.Cat.position = door.position;
        insideHouse = false;
        if (houseInterior) houseInterior.SetActive(false);
        if (ghost) ghost.transform.position = ghostRest;
        if (!visiting && streamer) streamer.ReleaseActivity(this);
        Refresh();
    }
    /// <summary>
    /// Builds the house prompt, and returns false when the step prompt from TryGetHudPrompt should
    /// show instead.
    /// </summary>
    bool TryHouseContext(out GameplayHudPrompt prompt) {
        prompt = default(GameplayHudPrompt);
        if (!Owns || !InteriorBound || travelling) return false;
        // atExit measures distance to whichever door applies: the interior exit when inside, the
        // entrance when outside.
        bool atExit = Vector3.Distance(player.position, (insideHouse ? interiorExit : houseEntrance).position) <= 3.5f;
        if (insideHouse) {
            // Remain actionable at the ghost as well as at the exit while invited.
            if (state.IsActive && state.step == 10 && Vector3.Distance(player.position, interiorWelcome.position) <= 3.5f
                && !atExit) return false;
            prompt = new GameplayHudPrompt("Lantern house",
                atExit ? "Return through the front door to the garden and your friends."
                       : "A warm hall and a quiet reading room. There is room for one more friend.",
                atExit ? DradeRaControls.ContextActionLabel : "",
                atExit ? "Step outside" : "Explore the rooms · front door to leave", 170,
                new Color(1f, .65f, .25f));
            return true;
        }
        // Outside, the prompt appears only at the entrance, and it stays hidden during an active
        // visit before step 10 so the step guidance takes priority.
        if (!atExit || (visiting && state.IsActive && state.step < 10)) return false;
        // A locked house gets a prompt with no action key, so HandleHouseInput ignores it.
        prompt = new GameplayHudPrompt("Lantern house",
            HouseUnlocked ? "The door is open to friends. Come in and explore."
                          : "Help the family prepare a welcome before opening the house.",
            HouseUnlocked ? DradeRaControls.ContextActionLabel : "",
            HouseUnlocked ? "Enter the house" : "Follow Moonlight's lantern-night invitation",
            170, new Color(1f, .65f, .25f));
        return true;
    }
    bool HandleHouseInput() {
        GameplayHudPrompt prompt;
        // Only prompts that carry an action key react; claiming the context action stops other HUD
        // sources from handling the same press.
        if (travelling || !TryHouseContext(out prompt) || !prompt.HasActionKey) return false;
        if (DradeRaControls.ContextActionPressed && DradeRaplayHud.TryClaimContextAction(this)) {
            if (insideHouse) ExitHouse(); else EnterHouse();
            return true;
        }
        return false;
    }

    /// <summary>
    /// CloseInterior runs first, while insideHouse is still set. Stopping coroutines then aborts
    /// any fade or travel. The player returns to returnPoint only when a visit was running and
    /// returnPlayer is true.
    /// </summary>
    public void Leave(bool returnPlayer = true) {
        CloseInterior(true);
        StopAllCoroutines(); sharing = -1f; fade = 0; travelling = false; gathering = false;
        if (visiting && returnPlayer && player) { MoveBody(player, returnPoint); player.rotation = returnRotation; }
        visiting = false;
        if (streamer) streamer.ReleaseActivity(this);
        ReleaseGuests(); Refresh();
    }
    /// <summary>
    /// Each reserved friend is both recalled from activity travel and released from the resident
    /// activity; the cat's outing ends only if it was reserved here.
    /// </summary>
    void ReleaseGuests() {
        foreach (var friend in reserved) if (friend) {
            friend.ReturnFromActivityTravel(this);
            friend.EndResidentActivity(this);
        }
        reserved.Clear(); if (catReserved && moonlight) moonlight.EndSharedOuting(this); catReserved = false;
    }
    /// <summary>
    /// Disabling ends everything but leaves the player where they stand.
    /// </summary>
    void OnDisable() { Leave(false); }
    void OnDestroy() { ReleaseGuests(); if (Active == this) Active = null; }

    void Update() {
        // Escape cancels during either a travel fade or a doorway fade, because both set
        // travelling, and it returns the player.
        if (travelling && Input.GetKeyDown(KeyCode.Escape)) {
            feedback = "Travel cancelled. Your evening is still planned.";
            Leave(true); return;
        }
        // A save switch ends the outing and rereads the record under the new scope.
        if (scope != DradeRaSave.Key(SaveKey)) { Leave(false); Load(); Refresh(); }
        var day = FantasyDayNightController.Active;
        // Uses the same night range as the time-of-day jump in Travel.
        bool night = day && (day.CurrentHour >= 18.5f || day.CurrentHour < 5.5f);
        foreach (var lamp in practicals)
            if (lamp) lamp.enabled = night;
        // A zero delta time, as when paused, skips gathering, house input and all visit logic.
        if (gathering && Owns && Time.deltaTime > 0f) GatherFriends();
        if (Owns && Time.deltaTime > 0f && HandleHouseInput()) return;
        if (!visiting || !Owns || Time.deltaTime <= 0f) return;
        // Straying more than 65 from the arrival point ends the visit without moving the player
        // back.
        if (!insideHouse && Vector3.Distance(player.position, arrival.position) > 65f) {
            // Walking away is permitted because Evening resume offers a beside-door destination.
            feedback = "Your evening is saved. Your guests have returned home; resume from the calendar when ready.";
            Leave(false); return;
        }
        // While the player is inside, friends wait at the door. Any friend that refuses to hold
        // ends the visit.
        for (int i = 0; i < friends.Length; i++) if (!friends[i].HoldWithinResidentActivity(
                this, insideHouse ? door.position : Target.position)) {
            feedback = "A friend needs a break. Your evening is saved.";
            Leave(true); return;
        }
        // The cat goes to its interior spot when inside, to the door at step 10, and two units
        // left of the treats when finished or at step 11. Otherwise it follows the trail point for
        // the step, clamped to 2.
        catTarget = insideHouse ? interiorCat.position
            : (state.IsActive && state.step == 10 ? door.position
            : ((!state.IsActive || state.step >= 10) ? treats.position + Vector3.left * 2f
               : catTrail[Mathf.Min(state.step, 2)].position));
        float gap = Vector3.Distance(moonlight.Cat.position, catTarget);
        // Within 0.15 the cat is treated as arrived. Otherwise it turns toward the target on the
        // horizontal plane and walks at 0.9 units per second.
        if (gap > .15f) {
            Vector3 face = catTarget - moonlight.Cat.position;
            moonlight.Cat.rotation = Quaternion.Slerp(moonlight.Cat.rotation,
                Quaternion.LookRotation(Vector3.ProjectOnPlane(face, Vector3.up)), Time.deltaTime * 4f);
            Vector3 step = Vector3.MoveTowards(moonlight.Cat.position, catTarget, Time.deltaTime * .9f);
            // Casts down 3 units from 1.5 above the next position. Inside, only upward-facing
            // interior surfaces count; outside, only terrain counts. The nearest hit is used.
            var ground = Physics.RaycastAll(step + Vector3.up * 1.5f, Vector3.down, 3f, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => insideHouse ? (h.collider.transform.IsChildOf(houseInterior.transform) && h.normal.y > .8f)
                                        : (h.collider is TerrainCollider))
                .OrderBy(h => h.distance).ToArray();
            // With no ground, a slope steeper than normal.y 0.8, or a height jump above 0.4, the
            // visit ends and everyone returns.
            if (ground.Length == 0 || ground[0].normal.y < .8f || Mathf.Abs(ground[0].point.y - moonlight.Cat.position.y) > .4f) {
                feedback = "Moonlight needs a clearer path. Your evening is saved.";
                Leave(true);
                return;
            }
            // Snaps the cat 0.01 above the hit point so it stays on the surface.
            step.y = ground[0].point.y + .01f;
            moonlight.Cat.position = step;
        }
        moonlight.ShowSharedOutingPose(this, gap > .15f);
        // The ghost bobs 0.1 up and down around its base. At step 1 it is also offset about 2.3
        // sideways and 1.7 forward with a slow 0.35 sway.
        if (ghost.activeSelf) ghost.transform.position = (insideHouse
            ? interiorWelcome.position + Vector3.up * .65f
            : ghostRest) + (state.IsActive && state.step == 1
            ? new Vector3(2.3f + Mathf.Sin(Time.time) * .35f, .2f, 1.7f) : Vector3.zero) + Vector3.up * (.1f * Mathf.Sin(Time.time * 1.2f));
        // A moment is cancelled if the player moves more than 4 from the target or a timeline
        // blocks input. At step 11 the parcel glides to the player over 2 seconds.
        if (sharing >= 0f) {
            if (Vector3.Distance(player.position, Target.position) > 4f || MissionTimelineController.BlocksContextInput) {
                sharing = -1f; return;
            }
            if (state.step == 11) treatParcel.transform.position = Vector3.Lerp(parcelRest, player.position + Vector3.up * .7f, Mathf.Clamp01((Time.time - sharing) / 2f));
            // After 3 seconds the step is offered to Advance. If the record is no longer active
            // afterwards, the evening has completed and the cat receives its treat. Saving and
            // refreshing happen only when Advance succeeds.
            if (Time.time - sharing >= 3f) {
                sharing = -1f;
                if (state.Advance(state.step, day.CalendarDate.TotalDays)) {
                    if (!state.IsActive) moonlight.ReceiveSharedOutingTreat(this);
                    Save(); Refresh();
                }
            }
        }
        else if (DradeRaControls.ContextActionPressed && DradeRaplayHud.TryClaimContextAction(this)) TryInteract();
    }
    /// <summary>
    /// House doors are handled first. Outside, step 10 returns false because entering the house is
    /// that step's interaction. Every other step needs the player within 3.5 of Target, plus one
    /// step-specific condition: the cat within 0.5 of its trail point for steps 0 to 2, the
    /// matching friend within 4 of its site for steps 3 to 9, and the cat within 3.5 of the treats
    /// at step 11.
    /// </summary>
    public bool TryInteract() {
        if (Owns && InteriorBound && !travelling) {
            if (!insideHouse && HouseUnlocked && (!visiting || !state.IsActive || state.step >= 10)
                && Vector3.Distance(player.position, houseEntrance.position) <= 3.5f) return EnterHouse();
            if (insideHouse && Vector3.Distance(player.position, interiorExit.position) <= 3.5f) return ExitHouse();
        }
        if (state != null && state.step == 10 && !insideHouse) return false;
        if (!visiting || !Owns || !state.IsActive || sharing >= 0 || Time.timeScale <= 0f || MissionTimelineController.BlocksContextInput
            || Vector3.Distance(player.position, Target.position) > 3.5f) return false;
        if (state.step < 3 && Vector3.Distance(moonlight.Cat.position, Target.position) > .5f) return false;
        if (state.step >= 3 && state.step <= 9 && Vector3.Distance(friends[state.step - 3].transform.position, Target.position) > 4f) return false;
        if (state.step == 11 && Vector3.Distance(moonlight.Cat.position, treats.position) > 3.5f) return false;
        // Starting the timer here is what lets Update finish the moment three seconds later.
        sharing = Time.time;
        // The friend shows its story for 6 seconds, longer than the 3-second moment.
        if (state.step >= 3 && state.step <= 9) friends[state.step - 3].GetComponent<DragonetteSocialActivityPresentation>()
            ?.ShowOccasionResponse(Stories[state.step - 3], 6f);
        if (state.step == 11) foreach (var penguin in penguins) if (penguin) penguin.CrossFadeInFixedTime("Waddle", .2f);
        return true;
    }
    /// <summary>
    /// Visuals follow the record. contributionsMade[i] appears once the step passes i + 3, so
    /// marker 0 shows from step 4 onward, and all markers show after any celebration. The parcel is
    /// reset to its rest position on every refresh.
    /// </summary>
    void Refresh() {
        if (!ghost || !keepsake || !treatParcel) return;
        // The ghost shows inside the house, and during a visit from step 1 onward or, after a
        // celebration, on later visits.
        ghost.SetActive(insideHouse || (visiting && Owns && (state.IsActive ? state.step >= 1 : state.celebrations > 0)));
        if (penguins != null) foreach (var penguin in penguins) if (penguin) {
            penguin.gameObject.SetActive(visiting);
            if (visiting && !state.IsActive) penguin.CrossFadeInFixedTime("Idle", .2f);
        }
        if (contributionsMade != null) for (int i = 0; i < contributionsMade.Length; i++)
            contributionsMade[i].SetActive(Owns && (state.celebrations > 0 || (state.IsActive && state.step > i + 3)));
        keepsake.SetActive(Owns && state.celebrations > 0);
        treatParcel.SetActive(visiting && Owns && state.IsActive && state.step == 11);
        treatParcel.transform.position = parcelRest;
    }
    /// <summary>
    /// Priority runs house prompt, then gathering status, then the visit's step prompt.
    /// </summary>
    public bool TryGetHudPrompt(out GameplayHudPrompt prompt) {
        if (TryHouseContext(out prompt)) return true;
        if (gathering && Owns) {
            prompt = new GameplayHudPrompt("Getting ready for lantern night",
                $"{reserved.Count} of 7 friends are ready. Others can finish their activities. Open the calendar to cancel.",
                "", "", 75, new Color(1f, .65f, .25f)); return true;
        }
        if (!visiting || !Owns) return false;
        if (!state.IsActive) { prompt = new GameplayHudPrompt("A place for one more friend",
            "The ghost has a welcome. Penguins share treats, and Moonlight settles beside the family. Open the calendar to return home.",
            "", "", 160, new Color(1f, .65f, .25f)); return true; }
        string message = state.step == 0 ? "Moonlight pauses at the bend. Follow at his pace; give him room."
            : state.step == 1 ? "Something pale moves beside the house. Moonlight has found another clue."
            : state.step == 2 ? "Moonlight watches the pale visitor. Stay quietly beside him; this is curiosity, not danger."
            : state.step <= 9 ? Stories[state.step - 3]
            : state.step == 10 ? "The ghost dragon was waiting to be invited. Make room for one more friend."
            : "The penguins have treats for everyone, and a suitable little fish treat for Moonlight.";
        // Uses the same 3.5 reach as TryInteract, so the action key appears only where a press can
        // work.
        bool close = Vector3.Distance(player.position, Target.position) <= 3.5f;
        prompt = new GameplayHudPrompt("Moonlight's Lantern Night", message,
            close && sharing < 0f ? DradeRaControls.ContextActionLabel : "",
            close ? (sharing < 0f ? StepTitle : "Sharing the moment…") : "Follow the compass", 160, new Color(1f, .65f, .25f));
        return true;
    }
    /// <summary>
    /// Inside the house the compass points to the ghost during step 10 and to the exit otherwise.
    /// Outside it guides only during an active visit.
    /// </summary>
    public static bool TryGetCompassTarget(out Transform target, out string label) {
        target = null; label = "";
        if (Active && Active.insideHouse && Active.Owns) {
            target = Active.state.IsActive && Active.state.step == 10 ? Active.interiorWelcome : Active.interiorExit;
            label = Active.state.IsActive && Active.state.step == 10 ? Active.StepTitle : "Front door";
            return true;
        }
        if (!Active || !Active.visiting || !Active.Owns || !Active.state.IsActive) return false;
        target = Active.Target; label = Active.StepTitle; return true;
    }
    void OnGUI() {
        if (fade <= 0) return;
        // A depth of -10000 draws the black overlay above other IMGUI, and the previous GUI colour
        // is restored afterwards.
        GUI.depth = -10000; var c = GUI.color; GUI.color = new Color(0, 0, 0, fade);
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture); GUI.color = c;
    }
}}
