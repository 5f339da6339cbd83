/*
 * Runs the Warm Mountain outing and owns the save record for yearly occasions. Each frame,
 * UpdateWarmMountain builds the Emberreach props when the scene is loaded, times the warning
 * reading and follows Blaze's route, and the Can/Try members gate what the HUD offers. Configure
 * binds the controller to the clock and to one save slot and key, and OwnsCurrentSave checks that
 * binding before every read or write. Most record methods apply their change to `next`, an
 * instance read back from state.ToJson(), and assign it to state and save only when the change is
 * accepted. OnDisable and OnDestroy tear down every activity.
 */
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Calendar;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionController : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Set by Configure to the controller configured most recently. OnDestroy clears it only
        /// while it still points at this instance, so a newer controller keeps the slot.
        /// </summary>
        public static HavenOccasionController Active { get; private set; }

        /// <summary>
        /// Called from Update every frame. It has two exclusive phases: a timed warning reading
        /// that has already started, and otherwise route following that advances one waypoint each
        /// time the company reaches the next point.
        /// </summary>
        void UpdateWarmMountain()
        {
            if (!OwnsCurrentSave) return;
            // Resources are loaded before the checks below, because a failed load leaves them null
            // and the method returns.
            EnsureMountainResources();
            if (!mountainSites || !mountainSites.IsValid || !mountainPlayer || !mountainBlaze) return;
            // Checked every frame, so a mission accepted after its record was already satisfied
            // still completes on the next frame.
            if (HavenIslandMissions.Satisfied("haven-warm-mountain", state)
                && MissionTimelineController.IsAccepted("haven-warm-mountain")
                && !MissionTimelineController.IsComplete("haven-warm-mountain"))
                MissionTimelineController.NotifyMissionCompleted("haven-warm-mountain");
            var emberreach = SceneManager.GetSceneByName("Emberreach");
            var loaded = emberreach.isLoaded;
            // The props are built once per loaded Emberreach. When the scene unloads, the
            // destroyed root compares as false to Unity, so it is built again the next time the
            // scene loads.
            if (loaded && !mountainRoot)
            {
                var generated = emberreach.GetRootGameObjects().SingleOrDefault(g => g.name == "Generated");
                var volcanic = generated ? generated.transform.Find("Volcanic") : null;
                // If Generated or Volcanic is not present yet, mountainRoot stays null and the
                // build is retried on the next frame.
                if (!volcanic) return;
                mountainRoot = new GameObject("Warm Mountain · Blaze's warning stop");
                // The new object starts in the active scene. Moving it into Emberreach makes it
                // belong to that scene and unload with it.
                SceneManager.MoveGameObjectToScene(mountainRoot, emberreach);
                mountainRoot.transform.SetParent(volcanic, false);
                var warningSign = Instantiate(mountainSites.WarningSign,
                    mountainSites.WarningSignPoint,
                    Quaternion.Euler(0f, 90f, 0f),
                    mountainRoot.transform);
                warningSign.name = "Outer path warnings · read together with Blaze";
                // Unlike the Generated lookup, these steps assume the objects exist. Single throws
                // if no transform, or more than one, is named "Emberreach Detail".
                var detail = emberreach.GetRootGameObjects()
                    .SelectMany(g => g.GetComponentsInChildren<Transform>(true)).Single(t => t.name == "Emberreach Detail");
                var land = detail.Find("Detailed Land/Detailed Ground 193").GetComponent<Collider>();
                var lava = new[] { "Lava River", "Broken Lava Banks", "Crater Lava" }
                    .Select(n => detail.Find(n).GetComponent<Collider>()).ToArray();
                // The lighting component receives the ground collider and the three lava
                // colliders, in the order of the name array.
                mountainRoot.AddComponent<HavenMountainRestLighting>().Configure(mountainSites, land, lava);
            }
            if (mountainReading)
            {
                // The reading is bound to the day and party mask captured by
                // TryReadMountainWarnings. A new day, a change of party, leaving the warning point
                // or Blaze failing to stay near the sign cancels it without saving anything.
                if (!loaded || clock.CalendarDate.TotalDays != mountainReadingDay
                    || MountainParty.State.ParticipantMask != mountainReadingCompany
                    || !NearMountainPoint(mountainSites.WarningPoint, 4f)
                    || !mountainBlaze.HoldWithinResidentActivity(this, mountainSites.WarningSignPoint))
                {
                    CancelMountainReading();
                    return;
                }
                // While someone in the company is missing, the start time keeps resetting, so the
                // 8 seconds must pass with everyone present.
                if (!MountainCompanyPresent(true))
                {
                    mountainReadingStarted = Time.time;
                    return;
                }
                // Time.time keeps its value while paused, and the timeScale check stops a paused
                // game from completing a reading.
                if (Time.timeScale <= 0f || Time.time - mountainReadingStarted < 8f) return;
                HavenOccasionsState next;
                // The warning reading is committed against the captured day and company. The
                // reading is cancelled whether or not the record accepted it, so a refused reading
                // has to be started again.
                if (HavenOccasionsState.TryRead(state.ToJson(), out next)
                    && next.WarmMountain.ReadWarningSigns(mountainReadingDay, mountainReadingCompany))
                {
                    state = next;
                    SaveChanges();
                    mountainBlaze.GetComponent<DragonetteSocialActivityPresentation>()?
                        .ShowOccasionResponse("The meadow or the cool terrace?\nLet's choose where to rest.", 6f);
                }
                CancelMountainReading();
                return;
            }
            // Route following needs the outing to be asked and not yet completed, an unpaused
            // game, the scene loaded and the company present.
            if (Time.timeScale <= 0f || !loaded || !state.WarmMountain.Asked
                || state.WarmMountain.Completed || !MountainCompanyPresent(false)) return;
            // Before the approach is learned, the plain outer path (rest None) is walked. After
            // that, nothing moves until the warnings are read and a rest is chosen.
            var usualPath = !state.WarmMountain.LearnedApproach;
            if (!usualPath && (!state.WarmMountain.ReadWarnings || !state.WarmMountain.HasChosenRest)) return;
            var rest = usualPath ? HavenMountainRest.None : state.WarmMountain.ChosenRest;
            // If the party or the rest changes during a walk, progress restarts. For example, if a
            // companion joins at waypoint 2, the mask changes and the index goes back to 0.
            if (mountainRouteCompany != MountainParty.State.ParticipantMask || mountainRouteChoice != rest)
            {
                mountainRouteIndex = 0;
                mountainRouteCompany = MountainParty.State.ParticipantMask;
                mountainRouteChoice = rest;
            }
            var route = mountainSites.Route(rest);
            // Waypoints count only in order and only within 4 units. The index advances at most
            // once per frame.
            if (mountainRouteIndex >= route.Length || !NearMountainPoint(route[mountainRouteIndex], 4f)) return;
            mountainRouteIndex++;
            if (mountainRouteIndex == 1)
                mountainBlaze.GetComponent<DragonetteSocialActivityPresentation>()?.ShowOccasionResponse(usualPath
                    ? "Cool outer path.\nStay with me." : "This way!\nOur chosen rest.", 3f);
            // Only reaching the last waypoint commits anything. The day and company recorded are
            // those at arrival.
            if (mountainRouteIndex < route.Length) return;
            HavenOccasionsState progress;
            if (!HavenOccasionsState.TryRead(state.ToJson(), out progress)) return;
            var day = clock.CalendarDate.TotalDays;
            if (usualPath ? progress.WarmMountain.LearnApproach(day, mountainRouteCompany)
                : progress.WarmMountain.ReachChosenRest(day, mountainRouteCompany))
            {
                // Only the walk to a chosen rest creates the first-volcano memory and can complete
                // the mission. The mission completes only if the save succeeds.
                if (!usualPath) progress.Remember(HavenMemoryKind.FirstVolcanoTrip, day, mountainRouteCompany);
                state = progress;
                if (SaveChanges() && !usualPath && MissionTimelineController.IsAccepted("haven-warm-mountain"))
                    MissionTimelineController.NotifyMissionCompleted("haven-warm-mountain");
            }
            // Progress is reset even when the record refuses the walk. Zeroing the company also
            // makes the check above reset the route on the next frame.
            mountainRouteIndex = 0;
            mountainRouteCompany = 0;
        }

        /// <summary>
        /// This is offered only after the approach is learned and before the warnings are read, at
        /// the warning point, with the whole company present.
        /// </summary>
        public bool CanReadMountainWarnings
            => MountainAvailable && mountainSites && mountainSites.IsValid && !mountainReading
               && state.WarmMountain.LearnedApproach && !state.WarmMountain.ReadWarnings
               && SceneManager.GetSceneByName("Emberreach").isLoaded
               && NearMountainPoint(mountainSites.WarningPoint, 4f) && MountainCompanyPresent(false);

        /// <summary>
        /// Blaze must accept a journey activity before anything is recorded. The day and party
        /// captured here are the values UpdateWarmMountain compares each frame to cancel the
        /// reading.
        /// </summary>
        public bool TryReadMountainWarnings()
        {
            if (Time.timeScale <= 0f || !CanReadMountainWarnings
                || !mountainBlaze.TryBeginJourneyActivity(this, mountainBlaze.transform)) return false;
            mountainReadingDay = clock.CalendarDate.TotalDays;
            mountainReadingCompany = MountainParty.State.ParticipantMask;
            mountainReadingStarted = Time.time;
            mountainReading = true;
            return true;
        }

        /// <summary>
        /// This is offered from the time the warnings are read until the outing is completed, at
        /// the warning point, with the company present.
        /// </summary>
        public bool CanChooseMountainRest
            => MountainAvailable && mountainSites && !mountainReading && state.WarmMountain.ReadWarnings
               && !state.WarmMountain.Completed && NearMountainPoint(mountainSites.WarningPoint, 4f)
               && MountainCompanyPresent(false);

        /// <summary>
        /// On success, route progress is cleared so the walk starts from the first waypoint of the
        /// new rest's route. The result is that of SaveChanges.
        /// </summary>
        public bool TryChooseMountainRest(HavenMountainRest rest)
        {
            HavenOccasionsState progress;
            if (Time.timeScale <= 0f || !CanChooseMountainRest || !HavenOccasionsState.TryRead(state.ToJson(), out progress)
                || !progress.WarmMountain.ChooseRest(rest, clock.CalendarDate.TotalDays)) return false;
            state = progress;
            mountainRouteIndex = 0;
            mountainRouteCompany = 0;
            return SaveChanges();
        }

        /// <summary>
        /// This is the guidance target. Before the outing is asked, it is Blaze. Afterwards it is a
        /// child transform created on demand and moved every time the property is read: to the
        /// warning point while a rest is still to be chosen, otherwise to the current waypoint.
        /// </summary>
        public Transform WarmMountainTarget
        {
            get
            {
                EnsureMountainResources();
                if (!OwnsCurrentSave || !mountainSites || !mountainSites.IsValid) return null;
                if (!state.WarmMountain.Asked) return mountainBlaze ? mountainBlaze.transform : null;
                if (!mountainCompass)
                {
                    mountainCompass = new GameObject("Blaze's measured outer-path guidance").transform;
                    mountainCompass.SetParent(transform, false);
                }
                var route = mountainSites.Route(state.WarmMountain.ReadWarnings
                    ? state.WarmMountain.ChosenRest : HavenMountainRest.None);
                // The clamp keeps a finished walk on the last waypoint. For example, with an index
                // of 3 on a route of 3 points, it points at index 2.
                mountainCompass.position = state.WarmMountain.LearnedApproach && !state.WarmMountain.HasChosenRest
                    ? mountainSites.WarningPoint : route[Mathf.Clamp(mountainRouteIndex, 0, route.Length - 1)];
                return mountainCompass;
            }
        }

        /// <summary>
        /// The reading in progress is included so the choices stay open while Can* turns false
        /// during the reading.
        /// </summary>
        public bool CanOpenWarmMountainChoices
            => CanAskWarmMountain || CanReadMountainWarnings || CanChooseMountainRest || mountainReading;

        /// <summary>
        /// The prompt text follows the phase in this order: reading in progress, warnings read,
        /// approach learned, then the first invitation.
        /// </summary>
        bool TryGetWarmMountainHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (!CanOpenWarmMountainChoices) return false;
            prompt = new GameplayHudPrompt("The Warm Mountain",
                mountainReading ? "Read the outer-path warnings together. Stay beside Blaze."
                : state.WarmMountain.ReadWarnings ? "Blaze: Shall we rest in the shaded meadow or on the cool terrace?"
                : state.WarmMountain.LearnedApproach ? "Blaze: Read these warnings with me. We can leave the lava alone."
                : "Blaze would like to show us the mountain's cool outer path.",
                "K", "Hear Blaze or choose our rest", 96, new Color(1f, 0.86f, 0.67f));
            return true;
        }

        /// <summary>
        /// Releases Blaze from the journey activity. The flag passed tells whether Blaze is in this
        /// save's party and no party story is running.
        /// </summary>
        void CancelMountainReading()
        {
            if (mountainReading && mountainBlaze)
            {
                var leading = OwnsCurrentSave && MountainParty && MountainParty.OwnsCurrentSave
                              && MountainParty.State.Contains(HavenFriend.Blaze);
                mountainBlaze.EndJourneyActivity(this, leading && !HavenJourneyPartyController.HasActiveStory());
            }
            mountainReading = false;
        }

        /// <summary>
        /// Cancels the reading, destroys the scene props and the guidance object, and forgets every
        /// cached reference. It also resets mountainResourcesLoaded and the route progress.
        /// </summary>
        void ClearWarmMountain()
        {
            CancelMountainReading();
            if (mountainRoot) Destroy(mountainRoot);
            if (mountainCompass) Destroy(mountainCompass.gameObject);
            mountainRoot = null;
            mountainCompass = null;
            mountainPlayer = null;
            mountainBlaze = null;
            mountainSites = null;
            mountainResourcesLoaded = false;
            mountainRouteIndex = 0;
            mountainRouteCompany = 0;
            mountainRouteChoice = HavenMountainRest.None;
        }

        /// <summary>True while a quiet celebration owns a resident.</summary>
        public bool IsSharingQuietCompany => greetingFriend != null;

        /// <summary>
        /// Returns null when the controller does not own the current save, so callers never see a
        /// record from another slot or key.
        /// </summary>
        public HavenOccasionsState State => OwnsCurrentSave ? state : null;

        /// <summary>Yearly celebrations belong to the same save record that contains
        /// their first-visit, attempt and reflection state. Public services refuse a
        /// controller whose clock has not loaded that record yet.</summary>
        public bool OwnsCurrentSave
        {
            // Ownership holds only while the active slot and the occasions key match those
            // captured by Configure. After a slot switch, every guarded member refuses until
            // Configure runs again.
            get
            {
                return clock != null && state != null
                    && loadedSlot == global::DradeRaSave.ActiveSlotIndex
                    && loadedKey == global::DradeRaSave.HavenOccasionsStateKey;
            }
        }

        /// <summary>Binds the controller to the shared clock on the same object and
        /// loads the occasion record of the active save.</summary>
        public void Configure(FantasyDayNightController owner)
        {
            // The clock must sit on this same GameObject. Every activity is cleared before
            // rebinding so nothing carries over from the previous save.
            if (owner == null || owner.gameObject != gameObject)
                throw new System.ArgumentException("Occasions must share the canonical clock owner.", nameof(owner));
            ClearCommunityInvitation();
            CancelFamilyGiftActivity();
            CancelIslandPicnicActivity();
            ClearKeptFamilyGift();
            ClearPersonalTradition();
            EndGiftCrafting();
            ClearVolcanoKeepsake();
            ClearMountainMarker();
            ClearWarmMountain();
            ClearFernOuting();
            ClearIslandRestoration();
            CancelIslandReading();
            EndGaleGathering();
            clock = owner;
            // The slot and key are captured before loading. If TryRead leaves state null,
            // OwnsCurrentSave stays false and nothing can write over the stored record.
            loadedSlot = global::DradeRaSave.ActiveSlotIndex;
            loadedKey = global::DradeRaSave.HavenOccasionsStateKey;
            if (!HavenOccasionsState.TryRead(global::DradeRaSave.LoadHavenOccasionsState(), out state))
                Debug.LogWarning("Haven occasion record is unsupported or damaged; preserving it without writing changes.", this);
            // Active is assigned even when the record could not be read.
            Active = this;
        }

        public bool RecordWelcome(string friendName)
        {
            // IsDefined is needed because Enum.TryParse also accepts numeric strings. For example,
            // "99" would parse to an undefined value.
            if (!OwnsCurrentSave || !System.Enum.TryParse<HavenFriend>(friendName, out var friend)
                || !System.Enum.IsDefined(typeof(HavenFriend), friend)) return false;
            // Unlike the copy-and-commit methods, this changes state directly. It saves without
            // SaveChanges, so progress is not marked.
            if (!state.RecordWelcome(friend, clock.CalendarDate.TotalDays)) return false;
            global::DradeRaSave.SaveHavenOccasionsState(state.ToJson());
            return true;
        }

        /// <summary>
        /// Writes the whole record as JSON, then marks progress. It returns false without writing
        /// when another save is active.
        /// </summary>
        public bool SaveChanges()
        {
            if (!OwnsCurrentSave) return false;
            global::DradeRaSave.SaveHavenOccasionsState(state.ToJson());
            global::DradeRaSave.MarkProgress();
            return true;
        }

        /// <summary>
        /// State is replaced only when the stored JSON reads successfully. Otherwise the record in
        /// memory is kept.
        /// </summary>
        public bool ReloadMemoriesFromCurrentSave()
        {
            if (!OwnsCurrentSave || !HavenOccasionsState.TryRead(global::DradeRaSave.LoadHavenOccasionsState(), out var loaded))
                return false;
            state = loaded;
            return true;
        }

        /// <summary>Returns a gentle mention of a due or upcoming birthday or
        /// chosen welcome day, or an empty string.</summary>
        public string OccasionMention(string friendName)
        {
            if (!OwnsCurrentSave || !System.Enum.TryParse<HavenFriend>(friendName, out var friend)
                || !System.Enum.IsDefined(typeof(HavenFriend), friend) || !state.HasChosenDate(friend)) return string.Empty;
            var today = clock.CalendarDate.TotalDays;
            var plannedEnd = state.PlannedTotalDays(friend);
            if (plannedEnd >= 0 && plannedEnd <= today && !state.HasCelebrated(friend, state.PlannedYear(friend)))
                return "It would be lovely to spend a little time together for our gathering.";
            var anniversary = state.NextAnniversary(friend, today, clock.DaysPerSeason);
            // For example, on day 40 with the anniversary on day 42, the gap is 2 and the "coming
            // up" line is returned. On day 39 the gap is 3, so an empty string is returned. The
            // year checked is the one that contains the anniversary day.
            if (anniversary - today <= 2L && !state.HasCelebrated(friend,
                 new HavenDate((int)anniversary, clock.DaysPerSeason).Year))
            {
                return state.Kind(friend) == HavenOccasionKind.Birthday
                    ? anniversary == today ? "It's my birthday today. I'm glad you're here."
                        : "My birthday is coming up. Shall we spend some time together?"
                    : anniversary == today ? "Today is our chosen welcome day. It feels good to be home."
                        : "Our welcome day is coming up. Let's make a little time together.";
            }
            return string.Empty;
        }

        public bool TryBeginQuietCelebration(HavenFriend friend)
        {
            // When Glimmer's personal tradition has been chosen, it replaces the yearly
            // celebration.
            if (OwnsCurrentSave && friend == HavenFriend.Glimmer && state.PersonalTradition.Chosen)
                return TryBeginPersonalCompany();
            if (!OwnsCurrentSave || IsSharingFamilyGift || IsSharingIslandPicnic
                || IsGaleGatheringActive || IsSharingQuietCompany || IsCraftingGift || IsPlantingGarden) return false;
            var today = clock.CalendarDate.TotalDays;
            var year = state.AvailableCelebrationYear(friend, today, clock.DaysPerSeason);
            // A year of 0 means no celebration is available today.
            if (year == 0) return false;
            var playerObject = GameObject.FindGameObjectWithTag("Player");
            if (playerObject == null) return false;
            var currentScene = gameObject.scene;
            foreach (var root in currentScene.GetRootGameObjects()) foreach (var dragonette in root
                     .GetComponentsInChildren<DragonetteIdentity>())
            {
                // Friends are matched by their display name against the enum name. The first
                // nearby match that accepts a resident activity is used.
                if (dragonette.DisplayName != friend.ToString() || !CanShareCompany(dragonette, playerObject.transform))
                    continue;
                var recovery = dragonette.GetComponent<DragonetteRecoveryController>();
                if (!recovery.TryBeginResidentActivity(this, dragonette.transform)) continue;
                // This session state is read each frame by Update, which ends the session or
                // records it after 8 seconds.
                greetingRecovery = recovery;
                greetingFriend = dragonette;
                greetingPlayer = playerObject.transform;
                greetingRecipient = friend;
                greetingYear = year;
                greetingDay = today;
                greetingStarted = Time.time;
                dragonette.GetComponent<DragonetteSocialActivityPresentation>()
                    ?.ShowOccasionResponse("Stay a little?", 8f);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The friend must be active, living at the haven and not busy. If the friend has a nonzero
        /// recovery order, arrival care must be complete. The friend must be within 2.5 units
        /// vertically and within GreetingDistance on the ground plane.
        /// </summary>
        static bool CanShareCompany(DragonetteIdentity friend, Transform player)
        {
            if (friend == null || player == null || !friend.gameObject.activeInHierarchy) return false;
            var recovery = friend.GetComponent<DragonetteRecoveryController>();
            var social = friend.GetComponent<DragonetteSocialActivityController>();
            var care = friend.GetComponent<DragonetteCareController>();
            if (recovery == null || !recovery.IsResidentAtHaven || (social != null && social.IsBusy)
                || (care != null && recovery.RecoveryOrder != 0 && !care.ArrivalCareComplete)
                || Mathf.Abs(friend.transform.position.y - player.position.y) > 2.5f) return false;
            // Height is ignored here. For example, a friend at (0,0,0) and the player at (3,1,4)
            // are 5 apart, because only x and z count.
            return Vector2.Distance(new Vector2(friend.transform.position.x, friend.transform.position.z),
                new Vector2(player.position.x, player.position.z)) <= GreetingDistance;
        }

        void Update()
        {
            // Every occasion updates each frame before the quiet celebration timer runs.
            UpdatePersonalTradition();
            UpdateWarmMountain();
            UpdateMountainMarker();
            UpdateVolcanoKeepsake();
            UpdateFernOuting();
            UpdateIslandMeeting();
            UpdateIslandRestoration();
            UpdateIslandPicnic();
            UpdateFamilyGift();
            UpdateCommunityTraditions();
            UpdateShoreFinds();
            UpdateWindFlowers();
            UpdateGiftCrafting();
            UpdateGiftDisplays();
            UpdateGaleGathering();
            ReconcileBirthdayMissions();
            if (!IsSharingQuietCompany || Time.timeScale <= 0f) return;
            // Losing ownership, a new day, the friend moving away or the friend leaving the
            // activity ends the session without recording.
            if (!OwnsCurrentSave || clock.CalendarDate.TotalDays != greetingDay
                || !CanShareCompany(greetingFriend, greetingPlayer) || greetingRecovery == null
                || !greetingRecovery.HoldWithinResidentActivity(this, greetingPlayer.position))
            {
                EndQuietCompany();
                return;
            }
            if (Time.time - greetingStarted < 8f) return;
            var response = greetingFriend.GetComponent<DragonetteSocialActivityPresentation>();
            // The reply shows only when both the celebration and the save succeed. The session
            // ends either way.
            if (state.Celebrate(greetingRecipient, greetingYear, greetingDay, clock.DaysPerSeason)
                && SaveChanges()) response?.ShowOccasionResponse("Glad you're here.", 3f);
            EndQuietCompany();
        }

        /// <summary>
        /// Releases the resident activity and the references. The recipient, year and day stay
        /// until the next session overwrites them.
        /// </summary>
        void EndQuietCompany()
        {
            if (greetingRecovery != null) greetingRecovery.EndResidentActivity(this);
            greetingFriend = null;
            greetingPlayer = null;
            greetingRecovery = null;
        }

        void OnDisable()
        {
            ClearKeptFamilyGift();
            CancelFamilyGiftActivity();
            CancelIslandPicnicActivity();
            // DailyMealShared is a static event, so removing these handlers stops it from calling
            // a disabled controller.
            HavenHouseholdMealService.DailyMealShared -= RecordFernSharedCare;
            HavenHouseholdMealService.DailyMealShared -= RecordPersonalWelcomeMeal;
            HavenHouseholdMealService.DailyMealShared -= RecordCommunityMeal;
            ClearCommunityInvitation();
            ClearPersonalTradition();
            ClearVolcanoKeepsake();
            ClearMountainMarker();
            ClearWarmMountain();
            ClearFernOuting();
            ClearIslandMeeting();
            ClearGaleThankYouCompass();
            EndGaleGathering();
            EndQuietCompany();
            EndGiftCrafting();
            EndGardenPlanting();
            ClearShoreFinds();
            ClearWindFlowers();
            ClearGiftDisplays();
        }

        /// <summary>
        /// Repeats the teardown for destruction without disable, and gives up Active only if this
        /// instance still holds it.
        /// </summary>
        void OnDestroy()
        {
            ClearKeptFamilyGift();
            CancelFamilyGiftActivity();
            CancelIslandPicnicActivity();
            ClearPersonalTradition();
            ClearVolcanoKeepsake();
            ClearMountainMarker();
            ClearWarmMountain();
            ClearFernOuting();
            ClearIslandMeeting();
            ClearGaleThankYouCompass();
            EndGaleGathering();
            EndQuietCompany();
            EndGiftCrafting();
            ClearShoreFinds();
            EndGardenPlanting();
            ClearWindFlowers();
            ClearGiftDisplays();
            if (Active == this) Active = null;
        }

        /// <summary>
        /// prepareShade takes priority over find. A find of 0 or more records that find, and the
        /// default of -1 records the general experience.
        /// </summary>
        public bool RecordBamboohush(BamboohushExperience experience, int day, int company,
            int find = -1, bool prepareShade = false)
        {
            if (!OwnsCurrentSave || !HavenOccasionsState.TryRead(state.ToJson(), out var next)
                || !(prepareShade ? next.Bamboohush.PrepareShade(day, company)
                    : find >= 0 ? next.Bamboohush.RecordFind(experience, find, day, company)
                    : next.Bamboohush.Record(experience, day, company))) return false;
            state = next;
            return SaveChanges();
        }

        /// <summary>
        /// The Cloudfern recorders all follow the same pattern, differing only in the Cloudfern
        /// method they call. Most also pass the occasions key, and some the active slot, with their
        /// evidence.
        /// </summary>
        internal bool RecordCloudfernWelcomeArrival(int day, int company, CloudfernArrivalEvidence evidence)
        {
            if (!OwnsCurrentSave || !HavenOccasionsState.TryRead(state.ToJson(), out var next)
                || !next.Cloudfern.RecordWelcomeArrival(day, company,
                    global::DradeRaSave.HavenOccasionsStateKey, evidence)) return false;
            state = next;
            return SaveChanges();
        }

        internal bool RecordCloudfernWelcomeRest(int day, int company, CloudfernWelcomeRestEvidence evidence)
        {
            if (!OwnsCurrentSave || !HavenOccasionsState.TryRead(state.ToJson(), out var next)
                || !next.Cloudfern.RecordWelcomeRest(day, company, global::DradeRaSave.HavenOccasionsStateKey,
                    global::DradeRaSave.ActiveSlotIndex, evidence)) return false;
            state = next;
            return SaveChanges();
        }

        internal bool RecordCloudfernHomeReturn(int day, int company, CloudfernArrivalEvidence evidence)
        {
            if (!OwnsCurrentSave || !HavenOccasionsState.TryRead(state.ToJson(), out var next)
                || !next.Cloudfern.RecordHomeReturn(day, company,
                    global::DradeRaSave.HavenOccasionsStateKey, evidence)) return false;
            state = next;
            return SaveChanges();
        }

        internal bool RecordCloudfernRibbon(int day, int company, CloudfernRibbonEvidence evidence)
        {
            if (!OwnsCurrentSave || !HavenOccasionsState.TryRead(state.ToJson(), out var next)
                || !next.Cloudfern.RecordRibbon(day, company, global::DradeRaSave.HavenOccasionsStateKey,
                    global::DradeRaSave.ActiveSlotIndex, evidence)) return false;
            state = next;
            return SaveChanges();
        }

        internal bool RecordCloudfernHomePractice(int day, int company, CloudfernGlideEvidence evidence)
        {
            if (!OwnsCurrentSave || !HavenOccasionsState.TryRead(state.ToJson(), out var next)
                || !next.Cloudfern.RecordHomePractice(day, company,
                    global::DradeRaSave.HavenOccasionsStateKey,
                    global::DradeRaSave.ActiveSlotIndex, evidence)) return false;
            state = next;
            return SaveChanges();
        }

        /// <summary>
        /// The perch timber is identified only by its index, with no key, slot or evidence.
        /// </summary>
        internal bool RecordCloudfernPerchTimber(int day, int company, int index)
        {
            if (!OwnsCurrentSave || !HavenOccasionsState.TryRead(state.ToJson(), out var next)
                || !next.Cloudfern.RecordPerchTimber(day, company, index)) return false;
            state = next;
            return SaveChanges();
        }

        internal bool RecordCloudfernPerch(int day, int company, CloudfernPerchEvidence evidence)
        {
            if (!OwnsCurrentSave || !HavenOccasionsState.TryRead(state.ToJson(), out var next)
                || !next.Cloudfern.RecordPerch(day, company,
                    global::DradeRaSave.HavenOccasionsStateKey,
                    global::DradeRaSave.ActiveSlotIndex, evidence)) return false;
            state = next;
            return SaveChanges();
        }

        internal bool RecordCloudfernLoop(int day, int company, CloudfernLoopEvidence evidence)
        {
            if (!OwnsCurrentSave || !HavenOccasionsState.TryRead(state.ToJson(), out var next)
                || !next.Cloudfern.RecordLoop(day, company,
                    global::DradeRaSave.HavenOccasionsStateKey,
                    global::DradeRaSave.ActiveSlotIndex, evidence)) return false;
            state = next;
            return SaveChanges();
        }

        internal bool RecordCloudfernGlide(int day, int company, CloudfernGlideEvidence evidence)
        {
            if (!OwnsCurrentSave || !HavenOccasionsState.TryRead(state.ToJson(), out var next)
                || !next.Cloudfern.RecordGlide(day, company,
                    global::DradeRaSave.HavenOccasionsStateKey,
                    global::DradeRaSave.ActiveSlotIndex, evidence)) return false;
            state = next;
            return SaveChanges();
        }

        internal bool RecordCloudfernRest(int day, int company, CloudfernRestEvidence evidence)
        {
            if (!OwnsCurrentSave || !HavenOccasionsState.TryRead(state.ToJson(), out var next)
                || !next.Cloudfern.RecordRest(day, company,
                    global::DradeRaSave.HavenOccasionsStateKey,
                    global::DradeRaSave.ActiveSlotIndex, evidence)) return false;
            state = next;
            return SaveChanges();
        }

        internal bool RecordCloudfernCrossing(int day, int company, CloudfernCrossingEvidence evidence)
        {
            if (!OwnsCurrentSave || !HavenOccasionsState.TryRead(state.ToJson(), out var next)
                || !next.Cloudfern.RecordCrossing(day, company,
                    global::DradeRaSave.HavenOccasionsStateKey,
                    global::DradeRaSave.ActiveSlotIndex, evidence)) return false;
            state = next;
            return SaveChanges();
        }

        internal bool RecordCloudfernGuide(int day, int company, CloudfernGuideEvidence evidence)
        {
            if (!OwnsCurrentSave || !HavenOccasionsState.TryRead(state.ToJson(), out var next)
                || !next.Cloudfern.RecordGuide(day, company,
                    global::DradeRaSave.HavenOccasionsStateKey,
                    global::DradeRaSave.ActiveSlotIndex, evidence)) return false;
            state = next;
            return SaveChanges();
        }

        internal bool RecordCloudfernArrival(int day, int company, CloudfernArrivalEvidence evidence)
        {
            if (!OwnsCurrentSave || !HavenOccasionsState.TryRead(state.ToJson(), out var next)
                || !next.Cloudfern.RecordArrival(day, company,
                    global::DradeRaSave.HavenOccasionsStateKey, evidence)) return false;
            state = next;
            return SaveChanges();
        }

        /// <summary>
        /// The invitation needs only the day and the company.
        /// </summary>
        internal bool RecordCloudfernInvitation(int day, int company)
        {
            if (!OwnsCurrentSave || !HavenOccasionsState.TryRead(state.ToJson(), out var next)
                || !next.Cloudfern.RecordInvitation(day, company)) return false;
            state = next;
            return SaveChanges();
        }

        /// <summary>
        /// prepareNook takes priority over clue. A clue of 0 or more records that clue. Otherwise
        /// the experience is recorded with the occasions key and the optional route evidence.
        /// </summary>
        public bool RecordLagoonveil(LagoonveilExperience experience, int day, int company,
            LagoonveilRouteEvidence route = null, int clue = -1, bool prepareNook = false)
        {
            if (!OwnsCurrentSave || !HavenOccasionsState.TryRead(state.ToJson(), out var next)
                || !(prepareNook ? next.Lagoonveil.PrepareNook(day, company)
                    : clue >= 0 ? next.Lagoonveil.RecordClue(clue, day, company)
                    : next.Lagoonveil.Record(experience, day, company,
                        global::DradeRaSave.HavenOccasionsStateKey, route))) return false;
            state = next;
            return SaveChanges();
        }
    }
}
