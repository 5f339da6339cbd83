/*
 * Runs three Haven occasions: Glimmer's personal tradition, the daily shore finds kept or left
 * with Tide, and Gale's birthday thank-you at a viewpoint. Player actions check their conditions,
 * copy the saved state through a ToJson/TryRead round trip, and apply the change to that copy. The
 * copy replaces the state and is saved only when the change succeeds. Glimmer and Gale are held
 * through TryBegin…Activity/End…Activity leases, which the cancel and release paths hand back. The
 * Update methods re-check their conditions each time they run and cancel, rebuild or reset when a
 * condition no longer holds.
 */
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionController : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Cancels the reading first and then destroys the marker objects. Clearing
        /// markerResourcesLoaded makes the marker assets load again the next time they are needed.
        /// </summary>
        private void ClearMountainMarker()
        {
            CancelMountainMarkerReading();
            if (markerRoot)
            {
                Destroy(markerRoot);
            }
            if (markerCompass)
            {
                Destroy(markerCompass.gameObject);
            }
            markerRoot = null;
            markerCompass = null;
            markerFirstRoute = null;
            markerViewpointRoute = null;
            markerSites = null;
            markerGlimmer = null;
            markerResourcesLoaded = false;
        }

        public bool IsSharingPersonalTradition { get { return personalSharing; } }
        /// <summary>
        /// True only while a session is running and the given resident is the cached Glimmer
        /// controller. Outside a session every resident gets false.
        /// </summary>
        public bool IsPersonalTraditionParticipant(DragonetteRecoveryController resident) { return OwnsCurrentSave && personalSharing && resident == personalGlimmer; }
        /// <summary>
        /// Fills the Glimmer controller and shore sites lazily. Unity's overloaded bool makes a
        /// destroyed reference count as missing, so it is looked up again. A failed Resources.Load
        /// leaves the field empty, and the load is tried again on the next call.
        /// </summary>
        private void EnsurePersonalResources()
        {
            if (!OwnsCurrentSave) { return; }
            if (!personalGlimmer)
            {
                DragonetteIdentity friend = FindCommunityFriend(HavenFriend.Glimmer);
                personalGlimmer = friend ? friend.GetComponent<DragonetteRecoveryController>() : null;
            }
            if (!personalSites) { personalSites = Resources.Load<HavenShoreFindSites>("HavenShoreFindSites"); }
        }

        private bool PersonalAvailable
        {
            get
            {
                // Every other Haven occasion, reading and swimming state must be idle, so only one
                // occasion runs at a time. The first-family mission must also be complete.
                return !IsSharingFamilyGift && !IsSharingIslandPicnic && OwnsCurrentSave && isActiveAndEnabled &&
                    MissionTimelineController.IsComplete("first-family-empty-nests") &&
                    !HavenJourneyPartyController.HasActiveStory() && !IsSharingQuietCompany && !IsCraftingGift && !IsPlantingGarden &&
                    !IsRestoringIsland && !IsSharingFernPicnic && !IsGaleGatheringActive && !IsReadingIslandMark && !mountainReading && !markerReading &&
                    FernParty && FernParty.OwnsCurrentSave && !FernParty.IsCampActivityActive && !FernParty.IsPractisingSwimming && !FernParty.IsReturningFromSwimmingPractice;
            }
        }
        private bool PersonalNearGlimmer
        {
            // Glimmer must have a saved residence and be free of assignments and tree traversal.
            // The player must be grounded, and both must pass the company and support checks.
            get { return personalGlimmer && personalGlimmer.HasSavedResidence && FernPlayer && CanShareCompany(personalGlimmer.Identity, FernPlayer) && !personalGlimmer.HasActiveAssignment && !personalGlimmer.IsTreeTraversalActive && FernPlayerGrounded && FernSupported(personalGlimmer.transform); }
        }
        private bool PersonalAtHome
        {
            // Home means the player is within FernHomeRadius of the journey planning anchor, on
            // top of being near Glimmer.
            get { return PersonalNearGlimmer && JourneyPlanningAnchor && Vector3.Distance(FernPlayer.position, JourneyPlanningAnchor.position) <= FernHomeRadius; }
        }
        private bool PersonalWelcomePresent
        {
            get
            {
                // Both the player and Glimmer must stand within 7 units of the household dining
                // anchor, and Glimmer must currently be a resident at Haven.
                return FernPlayerGrounded && personalGlimmer && personalGlimmer.HasSavedResidence && personalGlimmer.IsResidentAtHaven &&
                    FernSupported(personalGlimmer.transform) && HavenHouseholdMealService.DiningAnchor &&
                    Vector3.Distance(FernPlayer.position, HavenHouseholdMealService.DiningAnchor.position) <= 7f &&
                    Vector3.Distance(personalGlimmer.transform.position, HavenHouseholdMealService.DiningAnchor.position) <= 7f;
            }
        }
        /// <summary>
        /// Site point 0 of the shore find sites doubles as the quiet-outing meeting place.
        /// </summary>
        private bool NearPersonalQuietPlace { get { return personalSites && personalSites.IsValid && FernPlayer && Vector3.Distance(FernPlayer.position, personalSites.Point(0)) <= 7f; } }
        /// <summary>
        /// Builds a company bitmask for CanRememberPersonalTradition and RememberPersonalTradition.
        /// It returns 0 when Glimmer is not near.
        /// </summary>
        private int PersonalActualCompany()
        {
            if (!PersonalNearGlimmer) { return 0; }
            // The base mask 9 has bits 0 and 3 set. Each qualifying friend index i adds bit 1 <<
            // i. For example, friends 2 and 5 give 9 | 4 | 32 = 45, and friend 3 adds nothing new.
            int mask = 9;
            // Only the quiet outing counts the party friends who came along. Every other form
            // returns the base mask.
            if (state.PersonalTradition.Choice != HavenPersonalTradition.QuietOuting) { return mask; }
            for (int i = 1; i < 8; i++)
            {
                DragonetteIdentity friend = FindCommunityFriend((HavenFriend)i);
                DragonetteRecoveryController other = friend ? friend.GetComponent<DragonetteRecoveryController>() : null;
                if (FernParty.State.Contains((HavenFriend)i) && other && CanShareCompany(friend, FernPlayer) && FernSupported(other.transform) && !other.HasActiveAssignment && !other.IsTreeTraversalActive) { mask |= (1 << i); }
            }
            return mask;
        }
        public bool CanOpenPersonalTraditionChoices
        {
            get
            {
                EnsurePersonalResources();
                // Needs three things: the occasion is available; it is unfinished, already
                // running, or has an open celebration year; and the player is either at home or,
                // once a form is chosen, at the quiet place with Glimmer.
                return PersonalAvailable && (!state.PersonalTradition.Completed || personalSharing || state.AvailableCelebrationYear(HavenFriend.Glimmer, clock.CalendarDate.TotalDays, clock.DaysPerSeason) > 0) && (personalSharing || PersonalAtHome || (state.PersonalTradition.Chosen && NearPersonalQuietPlace && PersonalNearGlimmer));
            }
        }
        /// <summary>
        /// Shared path for the listen and choose conversations. The change delegate edits only the
        /// JSON copy, so a rejected change leaves the state as it was. The finally block hands
        /// Glimmer's lease back on every path once the lease was taken, including when saving
        /// throws.
        /// </summary>
        private bool PersonalConversation(System.Func<HavenOccasionsState, bool> change, string words)
        {
            EnsurePersonalResources();
            if (Time.timeScale <= 0f || !PersonalAvailable || personalSharing || !PersonalAtHome || !HavenOccasionsState.TryRead(state.ToJson(), out HavenOccasionsState next) || !change(next)) { return false; }
            // A following Glimmer needs a journey lease and a resident Glimmer needs a resident
            // lease. The same flag picks the matching release.
            bool following = personalGlimmer.IsFollowingPlayer;
            if (following ? !personalGlimmer.TryBeginJourneyActivity(this, personalGlimmer.transform) : !personalGlimmer.TryBeginResidentActivity(this, personalGlimmer.transform)) { return false; }
            try
            {
                state = next;
                personalGlimmer.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse(words, 5f);
                return SaveChanges();
            }
            finally { ReleasePersonalLease(following); }
        }
        public bool TryListenPersonalTradition() { return PersonalConversation(next => next.ListenToPersonalTradition(clock.CalendarDate.TotalDays), "I don't remember my birthday.\nCould we choose a day that feels like home?"); }
        /// <summary>
        /// Any form other than the welcome gathering or quiet outing falls through to the
        /// time-together reply.
        /// </summary>
        public bool TryChoosePersonalTradition(HavenPersonalTradition form) { System.Func<HavenOccasionsState, bool> change = next => next.ChoosePersonalTradition(form, clock.CalendarDate.TotalDays, clock.DaysPerSeason); return PersonalConversation(change, form == HavenPersonalTradition.WelcomeGathering ? "A welcome day with our family.\nLet's join them for supper." : form == HavenPersonalTradition.QuietOuting ? "A quiet walk to the shore.\nWe can watch the water together." : "Just a little time together.\nThat would be enough."); }
        public bool CanBeginPersonalCompany
        {
            get
            {
                EnsurePersonalResources();
                // Requires a chosen form, Glimmer nearby and the state's approval for today with
                // the actual company mask.
                if (!PersonalAvailable || personalSharing || !state.PersonalTradition.Chosen || !PersonalNearGlimmer || !state.CanRememberPersonalTradition(clock.CalendarDate.TotalDays, clock.DaysPerSeason, PersonalActualCompany())) { return false; }
                // Time together is shared at home. The quiet outing also needs the shore meeting
                // place and Glimmer following as a party member. The welcome gathering is never
                // started here; it is recorded through the meal instead.
                if (state.PersonalTradition.Choice == HavenPersonalTradition.TimeTogether) { return PersonalAtHome; }
                return state.PersonalTradition.Choice == HavenPersonalTradition.QuietOuting && NearPersonalQuietPlace && FernParty.State.Contains(HavenFriend.Glimmer) && personalGlimmer.IsFollowingPlayer;
            }
        }
        public bool TryBeginPersonalCompany()
        {
            if (Time.timeScale <= 0f || !CanBeginPersonalCompany) { return false; }
            // The lease kind is stored for the whole session, so CancelPersonalCompany releases
            // the same kind even if Glimmer's following state changes meanwhile.
            personalFollowing = personalGlimmer.IsFollowingPlayer;
            if (personalFollowing ? !personalGlimmer.TryBeginJourneyActivity(this, personalGlimmer.transform) : !personalGlimmer.TryBeginResidentActivity(this, personalGlimmer.transform)) { return false; }
            // The session is tied to the calendar day and start time. UpdatePersonalTradition
            // cancels it when the day rolls over and remembers it after 8 seconds.
            personalDay = clock.CalendarDate.TotalDays;
            personalStarted = Time.time;
            personalSharing = true;
            personalGlimmer.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse("I'm glad we chose this.\nStay a little?", 8f);
            return true;
        }
        /// <summary>
        /// Tracks a running session. It cancels as soon as any condition fails, and after 8
        /// unpaused seconds it tries once to remember the tradition, then ends the session either
        /// way.
        /// </summary>
        private void UpdatePersonalTradition()
        {
            if (!OwnsCurrentSave) { ClearPersonalTradition(); return; }
            // Completed state reports the accepted birthday mission as complete, and keeps doing
            // so on each call until the timeline shows it complete.
            if (state.PersonalTradition.Completed && Time.timeScale > 0f && MissionTimelineController.IsAccepted("haven-birthday-we-didnt-know") && !MissionTimelineController.IsComplete("haven-birthday-we-didnt-know")) { MissionTimelineController.NotifyMissionCompleted("haven-birthday-we-didnt-know"); }
            if (!personalSharing) { return; }
            // The cancel conditions depend on the form: a quiet outing needs the shore place and
            // Glimmer in the party, and time together needs home. Every form needs the same day,
            // Glimmer near, and Glimmer still holding her activity at the player's position.
            if (!PersonalAvailable || clock.CalendarDate.TotalDays != personalDay || !PersonalNearGlimmer ||
                (state.PersonalTradition.Choice == HavenPersonalTradition.QuietOuting && (!NearPersonalQuietPlace || !FernParty.State.Contains(HavenFriend.Glimmer))) ||
                (state.PersonalTradition.Choice == HavenPersonalTradition.TimeTogether && !PersonalAtHome) || !personalGlimmer.HoldWithinResidentActivity(this, FernPlayer.position))
            { CancelPersonalCompany(); return; }
            // Paused time never advances the session. Before 8 seconds nothing is recorded, but
            // the cancel checks above still run.
            if (Time.timeScale <= 0f || Time.time - personalStarted < 8f) { return; }
            if (HavenOccasionsState.TryRead(state.ToJson(), out HavenOccasionsState next) && next.RememberPersonalTradition(personalDay, clock.DaysPerSeason, PersonalActualCompany())) { state = next; SaveChanges(); personalGlimmer.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse("This is a day I want to remember.\nThank you for listening.", 5f); }
            // Runs after both success and failure, so one session makes at most one remember
            // attempt.
            CancelPersonalCompany();
        }
        /// <summary>
        /// Records the welcome gathering from a shared meal on the current day. It requires the
        /// welcome form, no running session, and both participants at the dining anchor.
        /// </summary>
        private void RecordPersonalWelcomeMeal(int day, int actualGuests)
        {
            EnsurePersonalResources();
            // OR-ing 1 into the guest mask always sets bit 0. For example, guests 6 become 7.
            if (Time.timeScale <= 0f || !PersonalAvailable || personalSharing || !state.PersonalTradition.Chosen || state.PersonalTradition.Choice != HavenPersonalTradition.WelcomeGathering || day != clock.CalendarDate.TotalDays || !PersonalWelcomePresent || !HavenOccasionsState.TryRead(state.ToJson(), out HavenOccasionsState next) || !next.RememberPersonalTradition(day, clock.DaysPerSeason, actualGuests | 1)) { return; }
            state = next;
            SaveChanges();
            personalGlimmer.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse("Our welcome day.\nAll this company feels like home.", 5f);
        }
        private void ReleasePersonalLease(bool following)
        {
            if (!personalGlimmer) { return; }
            // A journey lease is ended with a flag saying whether Glimmer is still a member of the
            // current party.
            if (following) { personalGlimmer.EndJourneyActivity(this, OwnsCurrentSave && FernParty && FernParty.OwnsCurrentSave && FernParty.State.Contains(HavenFriend.Glimmer)); }
            else { personalGlimmer.EndResidentActivity(this); }
        }
        /// <summary>
        /// Releases only while sharing, so repeated calls never end the lease twice.
        /// </summary>
        public void CancelPersonalCompany() { if (personalSharing) { ReleasePersonalLease(personalFollowing); } personalSharing = false; }
        /// <summary>
        /// Drops the cached references and the compass, so they are rebuilt lazily once this
        /// controller owns the save again.
        /// </summary>
        private void ClearPersonalTradition()
        {
            CancelPersonalCompany();
            personalGlimmer = null;
            personalSites = null;
            if (personalCompass) { Destroy(personalCompass.gameObject); }
            personalCompass = null;
        }
        /// <summary>
        /// Returns where the guidance should point. The welcome gathering points to the dining
        /// anchor. A quiet outing with valid sites points to a compass object at shore point 0.
        /// Everything else points to Glimmer.
        /// </summary>
        public Transform PersonalTraditionTarget
        {
            get
            {
                EnsurePersonalResources();
                if (!OwnsCurrentSave || !personalGlimmer) { return null; }
                if (state.PersonalTradition.Chosen && state.PersonalTradition.Choice == HavenPersonalTradition.WelcomeGathering) { return HavenHouseholdMealService.DiningAnchor; }
                if (!state.PersonalTradition.Chosen || state.PersonalTradition.Choice != HavenPersonalTradition.QuietOuting || !personalSites || !personalSites.IsValid) { return personalGlimmer.transform; }
                // The compass is created once as a child of this controller and moved to the
                // current site point on each read.
                if (!personalCompass) { personalCompass = new GameObject("Glimmer's chosen quiet shore walk").transform; personalCompass.SetParent(transform, false); }
                personalCompass.position = personalSites.Point(0);
                return personalCompass;
            }
        }
        public string PersonalTraditionText
        {
            get
            {
                if (!OwnsCurrentSave) { return string.Empty; }
                if (personalSharing) { return "Close this page and enjoy a little time with Glimmer."; }
                if (!state.PersonalTradition.Listened) { return "Glimmer: I don't remember my birthday. Could we choose a day that feels like home?"; }
                if (!state.PersonalTradition.Chosen) { return "Listen to what Glimmer would enjoy. A gathering, a quiet walk, or simply time together are all welcome."; }
                // Text once a form is chosen. Forms other than the welcome gathering and quiet
                // outing share the time-together text.
                return state.PersonalTradition.Choice == HavenPersonalTradition.WelcomeGathering ? "Join Glimmer and the household for our usual Haven supper. Her welcome-day gathering is remembered when we share it." : state.PersonalTradition.Choice == HavenPersonalTradition.QuietOuting ? "Invite Glimmer for a quiet walk to the nearby shore. Meet together on the dry beach and watch the water." : "Glimmer would enjoy a little time together at Haven. No party or present is needed.";
            }
        }
        private bool TryGetPersonalTraditionHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            // Hides the prompt when the tradition is finished, no session is running and no
            // celebration year is open, even if the choices could otherwise open.
            if (!CanOpenPersonalTraditionChoices || ((state.PersonalTradition.Completed && !personalSharing && state.AvailableCelebrationYear(HavenFriend.Glimmer, clock.CalendarDate.TotalDays, clock.DaysPerSeason) == 0))) { return false; }
            prompt = new GameplayHudPrompt("The Birthday We Didn't Know", PersonalTraditionText, "K", "Listen to Glimmer", 99, new Color(1f, .93f, .7f));
            return true;
        }
        /// <summary>
        /// Keeps the day's three shore finds in the scene. It rebuilds them when the calendar day
        /// changes or their root is gone, and hides each find the workshop state marks as kept.
        /// </summary>
        private void UpdateShoreFinds()
        {
            if (!OwnsCurrentSave || !HavenBirthdayMissions.Unlocked("haven-what-the-tide-leaves")) { ClearShoreFinds(); return; }
            if (!shoreResourcesLoaded)
            {
                // The flag is set before loading, so missing assets are loaded and warned about
                // only once. After that the guard below keeps returning quietly.
                shoreResourcesLoaded = true;
                shoreSites = Resources.Load<HavenShoreFindSites>("HavenShoreFindSites");
                shoreArt = Resources.Load<HavenGiftArtProfile>("HavenGiftArt");
                if (!shoreSites || !shoreSites.IsValid || !shoreArt || !shoreArt.Shell || !shoreArt.Driftwood) { Debug.LogWarning("Haven shore artwork/sites missing; no finds placed or awarded.", this); }
            }
            if (!shoreSites || !shoreSites.IsValid || !shoreArt || !shoreArt.Shell || !shoreArt.Driftwood) { return; }
            int day = clock.CalendarDate.TotalDays;
            if (shownShoreDay != day || !shoreRoot)
            {
                ClearShoreFinds();
                shownShoreDay = day;
                shoreRoot = new GameObject("Haven Personal Shore Finds");
                // Moves the root into this controller's scene rather than whichever scene is
                // active.
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(shoreRoot, gameObject.scene);
                foreach (GameObject root in gameObject.scene.GetRootGameObjects())
                {
                    // Only the first root named Generated is looked at. The loop stops there
                    // whether or not it has a Shoreline child, and the finds stay at scene root in
                    // that case.
                    if (root.name != "Generated") { continue; }
                    Transform parent = root.transform.Find("Shoreline");
                    if (parent) { shoreRoot.transform.SetParent(parent, false); }
                    break;
                }
                for (int site = 0; site < 3; site++)
                {
                    // The material depends only on the day and the site, so ShoreFindMaterial can
                    // recompute it later with the same result on the same day.
                    HavenGiftMaterial material = HavenShoreFindSites.Material(day, site);
                    GameObject found = Instantiate(material == HavenGiftMaterial.Shell ? shoreArt.Shell : shoreArt.Driftwood, shoreRoot.transform);
                    found.name = "Shore find " + site + " · " + material;
                    // Lifted 0.015 units above the site point.
                    found.transform.SetPositionAndRotation(shoreSites.Point(site) + Vector3.up * .015f, shoreSites.Rotation(site, day));
                    shoreVisuals[site] = found;
                }
            }
            // Runs on each call, so keeping a find in saved state hides its object without a
            // rebuild.
            for (int site = 0; site < shoreVisuals.Length; site++) { if (shoreVisuals[site]) { shoreVisuals[site].SetActive(!state.Workshop.ShoreFindWasKept(day, site)); } }
        }
        /// <summary>
        /// Deactivates before Destroy because Unity destroys at the end of the frame. Setting
        /// shownShoreDay to -1 forces the next update to rebuild.
        /// </summary>
        private void ClearShoreFinds() { if (shoreRoot) { shoreRoot.SetActive(false); Destroy(shoreRoot); } shoreRoot = null; shownShoreDay = -1; for (int i = 0; i < shoreVisuals.Length; i++) { shoreVisuals[i] = null; } }
        /// <summary>
        /// Gives null for an out-of-range site, a missing object or a hidden (kept) find.
        /// </summary>
        public Transform ShoreFindAnchor(int site) { return site >= 0 && site < shoreVisuals.Length && shoreVisuals[site] && shoreVisuals[site].activeSelf ? shoreVisuals[site].transform : null; }
        public HavenGiftMaterial ShoreFindMaterial(int site) { return HavenShoreFindSites.Material(clock.CalendarDate.TotalDays, site); }
        public bool CanInspectShoreFind(int site)
        {
            // shownShoreDay must equal today, so the player inspects the objects actually placed
            // for today's materials.
            if (!OwnsCurrentSave || IsCraftingGift || IsSharingQuietCompany || IsPlantingGarden || HavenJourneyPartyController.HasActiveStory() || shownShoreDay != clock.CalendarDate.TotalDays || !HavenBirthdayMissions.Unlocked("haven-what-the-tide-leaves") || !ShoreFindAnchor(site) || !state.Workshop.CanConsiderShoreFind(clock.CalendarDate.TotalDays, site)) { return false; }
            // The water surface must be found and sit more than 0.05 below the site. With the
            // point at y 1.0, a surface of 0.96 gives 1.01 ≥ 1.0 and is refused, while 0.9 gives
            // 0.95 and is accepted.
            if (!Water.LocalWaterSurface.TryGetSurfaceAt(shoreSites.Point(site), out float surface) || surface + .05f >= shoreSites.Point(site).y) { return false; }
            HavenJourneyPartyController active = HavenJourneyPartyController.Active;
            DragonetteIdentity friend = FindCommunityFriend(HavenFriend.Tide);
            GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
            // Tide must be a member of the active journey party.
            if (!active || active.State == null || !active.State.Contains(HavenFriend.Tide) || !friend || !playerObject) { return false; }
            DragonetteRecoveryController recovery = friend.GetComponent<DragonetteRecoveryController>();
            DragonetteCareController care = friend.GetComponent<DragonetteCareController>();
            DragonetteSocialActivityController social = friend.GetComponent<DragonetteSocialActivityController>();
            // Tide must be following, idle, past arrival care and not socially busy, within 6
            // units of the player. The player must be within GreetingDistance of the find.
            return recovery && recovery.State == DragonetteRecoveryState.ResidentFollowing && !recovery.IsTreeTraversalActive && !recovery.HasActiveAssignment && !recovery.IsPerformingResidentActivity && (care == null || care.ArrivalCareComplete) && (social == null || !social.IsBusy) && Vector3.Distance(friend.transform.position, playerObject.transform.position) <= 6f && Vector3.Distance(playerObject.transform.position, shoreSites.Point(site)) <= GreetingDistance;
        }
        public bool TryChooseShoreFind(int site, bool keep)
        {
            // CanInspectShoreFind has already confirmed that the visual exists and that Tide is
            // present, so the code below can use both without null checks.
            if (Time.timeScale <= 0f || !CanInspectShoreFind(site) || !HavenOccasionsState.TryRead(state.ToJson(), out HavenOccasionsState next)) { return false; }
            int day = clock.CalendarDate.TotalDays;
            if (!(keep ? next.Workshop.KeepShoreFind(day, site, ShoreFindMaterial(site)) : next.Workshop.LeaveShoreFind(day, site))) { return false; }
            state = next;
            if (!SaveChanges()) { return false; }
            // Only a kept find disappears. A left find stays visible, but it is no longer offered
            // for consideration.
            shoreVisuals[site].SetActive(!keep);
            FindCommunityFriend(HavenFriend.Tide).GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse(keep ? "A little piece of this outing to take home." : "We can enjoy finding it without taking it home.", 4f);
            return true;
        }

        public GaleBirthdayRouteChoice GaleThankYouChoice { get { return thankYouChoice; } }
        public float GaleThankYouGroundTime { get { return thankYouGroundSeconds; } }
        public int GaleThankYouAirPoints { get { return thankYouAirPoints; } }
        /// <summary>
        /// Only Haven and Pinewatch have viewpoints. Any other place, or a missing or invalid sites
        /// asset, gives Vector3.zero.
        /// </summary>
        public Vector3 GaleViewpointPoint(HavenBirthdayPlace place)
        {
            if (place != HavenBirthdayPlace.Haven && place != HavenBirthdayPlace.Pinewatch) { return Vector3.zero; }
            if (!thankYouSites) { thankYouSites = Resources.Load<HavenBirthdayThankYouSites>("HavenBirthdayThankYouSites"); }
            return thankYouSites && thankYouSites.IsValid ? thankYouSites.Seat(place, 0) : Vector3.zero;
        }

        /// <summary>
        /// Offers Gale's thank-you after a settled gathering with the party present and a personal
        /// gift recorded. The change is checked on a copy first, and Gale's learned flight and
        /// allowFlight are checked before that copy is saved.
        /// </summary>
        public bool TryOfferGaleThankYou()
        {
            if (Time.timeScale <= 0f || !OwnsCurrentSave || gatheringThankYou || !IsGaleGatheringSettled || !GatheringPartyPresent(false) || !state.HasPersonalGiftForGaleGathering ||
                !HavenOccasionsState.TryRead(state.ToJson(), out HavenOccasionsState next) || !next.Workshop.OfferGaleBirthdayThankYou())
            {
                return false;
            }
            DragonetteIdentity gale = FindCommunityFriend(HavenFriend.Gale);
            GaleLearningController learning = gale ? gale.GetComponent<GaleLearningController>() : null;
            global::FollowMyLeader following = gale ? gale.GetComponent<global::FollowMyLeader>() : null;
            if (!learning || !learning.HasLearnedFlight || !following || !following.allowFlight)
            {
                return false;
            }
            state = next;
            if (!SaveChanges()) { return false; }
            gale.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse("Come to my favourite viewpoint. You can soar with me or watch with our friends below.", 6f);
            // The gathering is ended only after the offer has been saved.
            EndGaleGathering();
            return true;
        }

        /// <summary>
        /// Starts the thank-you flight for the chosen route while the player stands at the
        /// viewpoint. It resets the ground timer and air points and takes the player route for the
        /// gathering place.
        /// </summary>
        public bool TryStartGaleThankYou(GaleBirthdayRouteChoice choice)
        {
            if (Time.timeScale <= 0f || !OwnsCurrentSave || !IsGaleThankYouActive || !IsGaleGatheringSettled || !GatheringPartyPresent(false) || thankYouFlight ||
                (choice != GaleBirthdayRouteChoice.GroundViewpoint && choice != GaleBirthdayRouteChoice.FlyTogether) ||
                state.Workshop.BirthdayPhase != GaleBirthdayPhase.ThankYouOffered || !AtThankYouViewpoint())
            {
                return false;
            }
            // Finds Gale among the gathering guests by display name. SingleOrDefault gives null
            // when there is none.
            GatheringGuest gale = System.Linq.Enumerable.SingleOrDefault(gatheringGuests, guest => guest.Identity && guest.Identity.DisplayName == "Gale");
            if (gale == null) { return false; }
            HavenGaleThankYouFlight flight = gale.Recovery.GetComponent<HavenGaleThankYouFlight>();
            if (flight == null) flight = gale.Recovery.gameObject.AddComponent<HavenGaleThankYouFlight>();
            // Gale's gathering lease is ended before the flight begins. A flight that is already
            // running refuses a second start.
            if (flight.IsFlyingRoute || !gale.Recovery.EndJourneyActivity(this, true)) { return false; }
            foreach (var animator in gale.Animators) { if (animator) { animator.SetSocialActivityPose(false, HavenActivityPose.Sit); } }
            if (!flight.TryBegin(this, gatheringPlace))
            {
                // If the flight cannot begin, Gale is put back into a journey activity at her slot
                // anchor. If even that fails, the whole gathering is ended.
                if (!gale.Recovery.TryBeginJourneyActivity(this, gale.Slot.Anchor)) { EndGaleGathering(); }
                return false;
            }
            thankYouFlight = flight;
            thankYouChoice = choice;
            thankYouGroundSeconds = 0f;
            thankYouAirPoints = 0;
            // thankYouSites is known to be loaded here, because AtThankYouViewpoint returns false
            // without it.
            thankYouPlayerRoute = thankYouSites.Flight(gatheringPlace);
            return true;
        }

        /// <summary>
        /// The player must be on foot at the viewpoint: within thankYouViewRadius of seat 0 and
        /// within 0.65 units of its height.
        /// </summary>
        private bool AtThankYouViewpoint()
        {
            if (!gatheringPlayer || !thankYouSites || (gatheringPlayerMovement && (gatheringPlayerMovement.IsFlying || gatheringPlayerMovement.IsSwimming))) { return false; }
            return Vector3.Distance(gatheringPlayer.position, thankYouSites.Seat(gatheringPlace, 0)) <= thankYouViewRadius && Mathf.Abs(gatheringPlayer.position.y - thankYouSites.Seat(gatheringPlace, 0).y) <= .65f;
        }

        /// <summary>
        /// Scores the flight while it is outbound. A successful flight keeps its choice, seconds
        /// and points for the public getters, while a failed one resets them all.
        /// </summary>
        private void UpdateGaleThankYou()
        {
            if (!IsGaleThankYouActive || !thankYouFlight || Time.timeScale <= 0f) { return; }
            if (thankYouFlight.IsFlyingRoute)
            {
                if (thankYouFlight.IsReturning) { return; }
                if (thankYouChoice == GaleBirthdayRouteChoice.GroundViewpoint)
                {
                    // Each update adds at most 0.1 seconds, so a long frame cannot jump the timer.
                    // Leaving the viewpoint resets it to zero.
                    if (AtThankYouViewpoint()) { thankYouGroundSeconds += Mathf.Min(Time.deltaTime, .1f); }
                    else { thankYouGroundSeconds = 0f; }
                }
                else if (thankYouChoice == GaleBirthdayRouteChoice.FlyTogether && gatheringPlayerMovement && gatheringPlayerMovement.IsFlying)
                {
                    Vector3[] route = thankYouPlayerRoute;
                    // Route points 1 to 5 each set bit 1 << point when the player is within 4
                    // units and Gale within 2 units of that point. Reaching points 1, 2 and 5
                    // gives 2 + 4 + 32 = 38. The route needs at least six entries.
                    for (int point = 1; point <= 5; point++)
                    {
                        if (Vector3.Distance(gatheringPlayer.position, route[point]) <= 4f && Vector3.Distance(thankYouFlight.transform.position, route[point]) <= 2f) { thankYouAirPoints |= 1 << point; }
                    }
                }
                return;
            }
            // Once the flight has stopped flying the route, a failed flight clears every thank-you
            // field.
            if (!thankYouFlight.Succeeded) { thankYouFlight = null; thankYouChoice = GaleBirthdayRouteChoice.None; thankYouGroundSeconds = 0f; thankYouAirPoints = 0; thankYouPlayerRoute = null; }
        }
    }
}
