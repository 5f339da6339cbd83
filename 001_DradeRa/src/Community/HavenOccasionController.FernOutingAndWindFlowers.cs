/*
 * Runs two multi-step community occasions and saves each step. The first is an optional day out
 * with Fern. Fern is asked, a keeper is chosen to stay home, a shared daily meal proves the care,
 * and a destination is planned. The party then shares a timed picnic at a generated site and
 * returns home. The second is Rosie's windflowers: a lazily built set of swaying flowers, with
 * discovery, gathering and a timed garden planting. Each state change copies `state` through
 * `HavenOccasionsState.TryRead(state.ToJson())`, mutates the copy, and assigns it back only when
 * the mutation succeeds. Activities begun on a dragonette are always paired with an End call on
 * every exit path.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using DradeRa.Missions;
using DradeRa.Weather;
using DradeRa.Water;
using DradeRa.Atmosphere;
using DradeRa.Community;
using DradeRa.Creatures.Dragonettes;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionController :
        MonoBehaviour,
        DradeRa.UI.IGameplayHudSource
    {
        /// <summary>
        /// Opens the outing. It mutates a copy of the state first, so a refusal from `Ask` leaves
        /// `state` untouched and nothing is saved.
        /// </summary>
        public bool TryAskFernOuting()
        {
            // A zero time scale counts as paused, and every Try method here refuses while paused.
            if (Time.timeScale <= 0f || !CanAskFernOuting ||
                !HavenOccasionsState.TryRead(state.ToJson(), out var next) ||
                !next.FernOuting.Ask(clock.CalendarDate.TotalDays)) return false;
            var fern = FernResident(HavenFriend.Fern);
            // Fern's following flag picks which activity pair is used, so the matching End call in
            // `finally` mirrors the Begin call made here.
            bool following = fern.IsFollowingPlayer;
            // If Fern is already busy and cannot begin the activity, the request fails before
            // `state` is replaced.
            if (following
                    ? !fern.TryBeginJourneyActivity(this, fern.transform)
                    : !fern.TryBeginResidentActivity(this, fern.transform)) return false;
            // The activity is held only while the new state is adopted, the response is shown and
            // the save runs. `finally` releases it whether `SaveChanges` succeeds, fails or
            // throws.
            try
            {
                state = next;
                FindCommunityFriend(HavenFriend.Fern).GetComponent<DragonetteSocialActivityPresentation>()
                    ?.ShowOccasionResponse("A gentle day out?\nLet's share the care.", 5f);
                return SaveChanges();
            }
            finally
            {
                // When Fern was following, she is released with `true` rather than through the
                // resident path.
                if (following) fern.EndJourneyActivity(this, true);
                else fern.EndResidentActivity(this);
            }
        }

        /// <summary>
        /// The keeper must be free, at home and able to share company with the player. The keeper
        /// cannot be Midnight, Fern or anyone already in the travelling party.
        /// </summary>
        public bool CanChooseFernKeeper(HavenFriend friend)
        {
            if (!FernPartyFree || !NearFernHome || !state.FernOuting.CanChooseKeeper(friend) ||
                friend == HavenFriend.Midnight || friend == HavenFriend.Fern ||
                FernParty.State.Contains(friend) || !FernAtHome(friend)) return false;
            var identity = FindCommunityFriend(friend);
            var resident = FernResident(friend);
            return CanShareCompany(identity, FernPlayer) && resident &&
                !resident.HasActiveAssignment && !resident.IsTreeTraversalActive &&
                !resident.IsPerformingResidentActivity;
        }

        /// <summary>
        /// Records the chosen keeper on a state copy. The keeper briefly holds a resident activity
        /// while the save runs, and `finally` always ends it.
        /// </summary>
        public bool TryChooseFernKeeper(HavenFriend friend)
        {
            if (Time.timeScale <= 0f || !CanChooseFernKeeper(friend) ||
                !HavenOccasionsState.TryRead(state.ToJson(), out var next) ||
                !next.FernOuting.ChooseKeeper(friend)) return false;
            var keeper = FernResident(friend);
            if (!keeper.TryBeginResidentActivity(this, keeper.transform)) return false;
            try
            {
                state = next;
                keeper.GetComponent<DragonetteSocialActivityPresentation>()
                    ?.ShowOccasionResponse("I'll keep Haven company.\nLet's share supper.", 5f);
                return SaveChanges();
            }
            finally
            {
                keeper.EndResidentActivity(this);
            }
        }

        /// <summary>
        /// Subscribed to `DailyMealShared` in `OnEnable`. A shared household meal counts as proven
        /// care only for today's day number, with a keeper chosen and both Fern and the keeper at
        /// home.
        /// </summary>
        private void RecordFernSharedCare(int day, int actualCompany)
        {
            if (!FernPartyFree || Time.timeScale <= 0f || !NearFernHome ||
                day != clock.CalendarDate.TotalDays || !state.FernOuting.KeeperChosen ||
                !FernAtHome(HavenFriend.Fern) || !FernAtHome(state.FernOuting.Keeper) ||
                !HavenOccasionsState.TryRead(state.ToJson(), out var next) ||
                !next.FernOuting.RecordSharedCare(day, actualCompany)) return;
            // The response is shown regardless of the `SaveChanges` result, because `state` has
            // already been replaced.
            state = next;
            SaveChanges();
            FindCommunityFriend(HavenFriend.Fern).GetComponent<DragonetteSocialActivityPresentation>()
                ?.ShowOccasionResponse("We've shared the care.\nShall we go out?", 5f);
        }

        /// <summary>
        /// Checks whether the party matches a planned company near `centre`. With `reserved` false,
        /// every companion must be following. With `reserved` true, every companion must be inside
        /// a resident activity, which is the picnic case.
        /// </summary>
        private bool FernCompanyPresent(bool reserved, Vector3 centre, int mask)
        {
            // The party mask must equal `mask` exactly, so a party that gained or lost a member
            // since planning fails. The keeper must still be absent from the party and at home.
            // The player must be grounded and within 7 units.
            if (!FernPartyFree || !FernPlayerGrounded ||
                FernParty.State.ParticipantMask != mask ||
                !FernParty.State.Contains(HavenFriend.Fern) ||
                !state.FernOuting.KeeperChosen ||
                FernParty.State.Contains(state.FernOuting.Keeper) ||
                !FernAtHome(state.FernOuting.Keeper) ||
                Vector3.Distance(FernPlayer.position, centre) > 7f) return false;
            foreach (HavenFriend friend in FernParty.State.Companions)
            {
                var resident = FernResident(friend);
                var walk = resident ? resident.GetComponent<global::FollowMyLeader>() : null;
                var care = resident ? resident.GetComponent<DragonetteCareController>() : null;
                // Each companion must be active, have a saved residence and stand on supported
                // ground within 7 units. They must have no assignment or tree traversal, have
                // finished arrival care, and not be sharing flight or swimming.
                if (!resident || !resident.gameObject.activeInHierarchy ||
                    !resident.HasSavedResidence || resident.HasActiveAssignment ||
                    resident.IsTreeTraversalActive || !FernSupported(resident.transform) ||
                    Vector3.Distance(resident.transform.position, centre) > 7f ||
                    (care && !care.ArrivalCareComplete) ||
                    (walk && (walk.IsSharingFlight || walk.IsSharingSwimming)) ||
                    (reserved
                        ? !resident.IsPerformingResidentActivity
                        : resident.State != DragonetteRecoveryState.ResidentFollowing)) return false;
            }
            return true;
        }

        /// <summary>
        /// Destination choice needs proven care, no plan yet and a day later than `LastDay`. For
        /// example, with `LastDay` 12, day 12 is refused and day 13 passes.
        /// </summary>
        public bool CanChooseFernDestination(HavenFernDestination destination)
        {
            // `Enum.IsDefined` rejects integer values cast to `HavenFernDestination` that are not
            // declared members.
            if (!FernPartyFree || !NearFernHome || !NearFern ||
                !state.FernOuting.CareProven || state.FernOuting.Planned ||
                !System.Enum.IsDefined(typeof(HavenFernDestination), destination) ||
                clock.CalendarDate.TotalDays <= state.FernOuting.LastDay ||
                !FernCompanyPresent(false, FernPlayer.position, FernParty.State.ParticipantMask)) return false;
            // The Pinewatch visit is offered only once the active communal camp project reports
            // complete. Any other defined destination passes.
            return destination != HavenFernDestination.PinewatchVisit ||
                (MoonlightCommunalCampProject.Active && MoonlightCommunalCampProject.Active.IsComplete);
        }

        public bool TryChooseFernDestination(HavenFernDestination destination)
        {
            // `Plan` stores the destination, today's day and the current participant mask. That
            // mask later becomes the outing's `Company`, which the picnic checks compare against.
            if (Time.timeScale <= 0f || !CanChooseFernDestination(destination) ||
                !HavenOccasionsState.TryRead(state.ToJson(), out var next) ||
                !next.FernOuting.Plan(destination, clock.CalendarDate.TotalDays,
                    FernParty.State.ParticipantMask)) return false;
            state = next;
            // The sites are built as soon as a plan exists, so `FernOutingTarget` can resolve a
            // position right away.
            EnsureFernSites();
            FindCommunityFriend(HavenFriend.Fern).GetComponent<DragonetteSocialActivityPresentation>()
                ?.ShowOccasionResponse(destination == HavenFernDestination.NearbyPicnic
                    ? "A picnic nearby.\nA little time together."
                    : "A short Pinewatch visit.\nThen we'll come home.", 5f);
            return SaveChanges();
        }

        /// <summary>
        /// Builds, once, a root with two child sites from the birthday gathering asset. Child 0 is
        /// the nearby picnic and child 1 is Pinewatch.
        /// </summary>
        private void EnsureFernSites()
        {
            if (!fernSites)
                fernSites = Resources.Load<HavenBirthdayGatheringSites>("HavenBirthdayGatheringSites");
            // An invalid or missing asset leaves `fernSiteRoot` null. An existing root is reused,
            // so repeated calls do not duplicate the sites.
            if (!fernSites || !fernSites.IsValid || fernSiteRoot) return;
            fernSiteRoot = new GameObject("Fern's optional day out · measured gathering sites");
            fernSiteRoot.transform.SetParent(transform, false);
            for (int i = 0; i < 2; i++)
            {
                var site = new GameObject(i == 0 ? "Nearby picnic" : "Pinewatch visit");
                site.transform.SetParent(fernSiteRoot.transform, false);
                site.transform.position = fernSites.Centre(
                    i == 0 ? HavenBirthdayPlace.NearbyPicnic : HavenBirthdayPlace.Pinewatch);
            }
        }

        /// <summary>
        /// Returns the place the player should head for. Before planning, that is Fern. After the
        /// meal is paid, it is the journey planning anchor for the trip home. Between the two, it
        /// is the destination site, or null when this controller does not own the current save.
        /// </summary>
        public Transform FernOutingTarget
        {
            get
            {
                if (!OwnsCurrentSave) return null;
                if (!state.FernOuting.Planned)
                    return FindCommunityFriend(HavenFriend.Fern)?.transform;
                if (state.FernOuting.HasPaidMeal) return JourneyPlanningAnchor;
                EnsureFernSites();
                if (!fernSiteRoot) return null;
                // The destination's integer value is used as the child index, so destination
                // values must follow the creation order of the sites in `EnsureFernSites`.
                return fernSiteRoot.transform.GetChild((int)state.FernOuting.Destination);
            }
        }

        /// <summary>
        /// True only between planning and paying, and within 7 units of the site.
        /// </summary>
        private bool NearFernDestination =>
            state.FernOuting.Planned && !state.FernOuting.HasPaidMeal &&
            FernOutingTarget && FernPlayer &&
            Vector3.Distance(FernPlayer.position, FernOutingTarget.position) <= 7f;

        public bool CanShareFernPicnic
        {
            get
            {
                // The picnic is available only on the planned day, at the site, with enough cooked
                // fish for `MealCost`, and with the same company that was planned.
                return FernPartyFree && state.FernOuting.Planned &&
                    !state.FernOuting.HasPaidMeal && !IsSharingFernPicnic &&
                    state.FernOuting.PlannedDay == clock.CalendarDate.TotalDays &&
                    NearFernDestination &&
                    global::DradeRaSave.CookedFishInventory >= state.FernOuting.MealCost &&
                    FernCompanyPresent(false, FernOutingTarget.position, state.FernOuting.Company);
            }
        }

        /// <summary>
        /// Builds the picnic scene: one serving per meal slot in front of each diner, plus a
        /// lantern at the site. It then starts journey activities for every companion. Any failure
        /// tears everything down through `EndFernPicnic` and returns false.
        /// </summary>
        public bool TryShareFernPicnic()
        {
            if (Time.timeScale <= 0f || !CanShareFernPicnic) return false;
            var clownfish = Resources.Load<GameObject>("HavenGatheringMeal/Clownfish");
            var guppy = Resources.Load<GameObject>("HavenGatheringMeal/Guppy");
            var lantern = Resources.Load<GameObject>("HavenFernPicnic/" +
                (state.FernOuting.Destination == HavenFernDestination.NearbyPicnic ? "Haven" : "Pinewatch"));
            // A missing prefab aborts before any objects are created or activities begun.
            if (!clownfish || !guppy || !lantern) return false;

            var guests = new List<DragonetteRecoveryController>();
            foreach (HavenFriend friend in FernParty.State.Companions)
                guests.Add(FernResident(friend));

            // The servings parent stays inactive while it is filled, so a half-built picnic is
            // never shown. It hangs under the site root and is destroyed in `EndFernPicnic`.
            fernServings = new GameObject("Our prepared picnic with Fern");
            fernServings.transform.SetParent(fernSiteRoot.transform, false);
            fernServings.SetActive(false);
            // One species slot per meal. Index 0 is the player, and later indexes map to `guests`
            // in order.
            fernMealSpecies = new FantasyFishSpecies[state.FernOuting.MealCost];
            for (int i = 0; i < fernMealSpecies.Length; i++)
            {
                Transform diner = i == 0 ? FernPlayer : guests[i - 1].transform;
                // The flattened direction toward the site. When the horizontal gap is under 0.1
                // units (squared magnitude 0.01), the diner's forward is used to avoid normalising
                // a near-zero vector.
                Vector3 facing = Vector3.ProjectOnPlane(
                    FernOutingTarget.position - diner.position, Vector3.up);
                if (facing.sqrMagnitude < 0.01f) facing = diner.forward;
                facing.Normalize();
                var fern = FernResident(HavenFriend.Fern);
                // A serving is placed 0.9 units ahead of the diner. It needs a cooked fish at
                // index i, found ground within 0.35, and a known water surface with the ground
                // more than 0.2 above it. For example, surface 1.0 and ground 1.15 are refused.
                if (!global::DradeRaSave.TryGetCookedFishSpeciesAt(i, out var species) ||
                    !fern.TryGetActivityGround(diner.position + facing * 0.9f, out var ground, 0.35f) ||
                    !LocalWaterSurface.TryGetSurfaceAt(ground, out float surfaceY) ||
                    ground.y <= surfaceY + 0.2f)
                {
                    EndFernPicnic();
                    return false;
                }
                // The species is remembered so `UpdateFernOuting` can detect if the inventory
                // changes underneath the picnic.
                fernMealSpecies[i] = species;
                var serving = Instantiate(
                    species == FantasyFishSpecies.Guppy ? guppy : clownfish, fernServings.transform);
                serving.name = species + " for " +
                    (i == 0 ? "Midnight" : guests[i - 1].Identity.DisplayName);
                serving.transform.SetPositionAndRotation(
                    ground, Quaternion.LookRotation(facing, Vector3.up));
            }
            var picnicLantern = Instantiate(lantern, fernServings.transform);
            picnicLantern.name = "Our picnic lantern";
            picnicLantern.transform.SetPositionAndRotation(FernOutingTarget.position, Quaternion.identity);
            // Guests already added to `fernGuests` are released by `EndFernPicnic` if a later
            // guest refuses the activity.
            foreach (var guest in guests)
            {
                if (!guest.TryBeginJourneyActivity(this, guest.transform))
                {
                    EndFernPicnic();
                    return false;
                }
                fernGuests.Add(guest);
            }
            fernServings.SetActive(true);
            // The start time is read from `Time.time`, which is scaled, so paused time does not
            // count toward the 8-second meal.
            fernPicnicStarted = Time.time;
            return true;
        }

        /// <summary>
        /// Per-frame picnic driver. It ends the picnic if the plan, the day or the reserved company
        /// breaks. It keeps guests held in an eating pose. After 8 seconds it commits the meal and
        /// ends the picnic.
        /// </summary>
        private void UpdateFernOuting()
        {
            if (!IsSharingFernPicnic) return;
            if (!FernPartyFree || !state.FernOuting.Planned || state.FernOuting.HasPaidMeal ||
                clock.CalendarDate.TotalDays != state.FernOuting.PlannedDay ||
                !FernCompanyPresent(true, FernOutingTarget.position, state.FernOuting.Company))
            {
                EndFernPicnic();
                return;
            }
            // Validity is checked before the pause test, so a broken picnic still ends while
            // paused.
            if (Time.timeScale <= 0f) return;
            // Ends the picnic if any cooked fish slot used for a serving was removed or now holds
            // a different species.
            for (int i = 0; i < fernMealSpecies.Length; i++)
            {
                if (!global::DradeRaSave.TryGetCookedFishSpeciesAt(i, out var species) ||
                    species != fernMealSpecies[i])
                {
                    EndFernPicnic();
                    return;
                }
            }
            foreach (var guest in fernGuests)
            {
                // Each guest is held inside the activity near the site. A guest that can no longer
                // be held ends the picnic for everyone.
                if (!guest.HoldWithinResidentActivity(this, FernOutingTarget.position))
                {
                    EndFernPicnic();
                    return;
                }
                foreach (var animator in guest.GetComponentsInChildren<HatchlingLocomotionAnimator>(true))
                    animator.SetSocialActivityPose(true, HavenActivityPose.Eat);
            }
            if (Time.time - fernPicnicStarted < 8f) return;
            // The outing state and the fish spending are committed together through
            // `TryCommitFernOutingMeal`. `state` is replaced only when that commit succeeds. The
            // picnic ends either way.
            if (HavenOccasionsState.TryRead(state.ToJson(), out var next) &&
                next.FernOuting.ShareMeal(clock.CalendarDate.TotalDays, state.FernOuting.Company) &&
                global::DradeRaSave.TryCommitFernOutingMeal(next.ToJson()))
            {
                state = next;
                FindCommunityFriend(HavenFriend.Fern).GetComponent<DragonetteSocialActivityPresentation>()
                    ?.ShowOccasionResponse("I'm glad we came.\nShall we go home?", 5f);
            }
            EndFernPicnic();
        }

        /// <summary>
        /// The homecoming needs a paid meal, the player grounded near home with Fern following in
        /// the party, and the keeper still at home.
        /// </summary>
        public bool CanFinishFernHomecoming
        {
            get
            {
                return FernPartyFree && state.FernOuting.Planned && state.FernOuting.HasPaidMeal &&
                    NearFernHome && NearFern && FernPlayerGrounded &&
                    FernParty.State.Contains(HavenFriend.Fern) &&
                    FernResident(HavenFriend.Fern).State == DragonetteRecoveryState.ResidentFollowing &&
                    FernAtHome(state.FernOuting.Keeper);
            }
        }

        public bool TryFinishFernHomecoming()
        {
            if (Time.timeScale <= 0f || !CanFinishFernHomecoming ||
                !HavenOccasionsState.TryRead(state.ToJson(), out var next)) return false;
            // Captured before `ReturnHome` runs, so the stored memory uses the company value from
            // before the return.
            int company = next.FernOuting.Company;
            if (!next.FernOuting.ReturnHome(clock.CalendarDate.TotalDays)) return false;
            next.Remember(HavenMemoryKind.FernDayOut, clock.CalendarDate.TotalDays, company);
            state = next;
            bool saved = SaveChanges();
            // The response and the mission completion follow only a successful save. The mission
            // is notified only when it was accepted.
            if (saved)
            {
                FindCommunityFriend(HavenFriend.Fern).GetComponent<DragonetteSocialActivityPresentation>()
                    ?.ShowOccasionResponse("Lovely to go out.\nLovely to come home.", 6f);
                if (MissionTimelineController.IsAccepted("haven-fern-deserves-day-out"))
                    MissionTimelineController.NotifyMissionCompleted("haven-fern-deserves-day-out");
            }
            return saved;
        }

        /// <summary>
        /// Cancellation depends on `CancelUnpaid` accepting on the state copy. Any running picnic
        /// is torn down before the new state is adopted.
        /// </summary>
        public bool TryCancelFernOuting()
        {
            if (Time.timeScale <= 0f || !FernAvailable ||
                !HavenOccasionsState.TryRead(state.ToJson(), out var next) ||
                !next.FernOuting.CancelUnpaid()) return false;
            EndFernPicnic();
            state = next;
            return SaveChanges();
        }

        /// <summary>
        /// Releases every picnic guest, resets their pose and destroys the servings. It is safe to
        /// call when no picnic is running, since each step checks or clears its own field.
        /// </summary>
        private void EndFernPicnic()
        {
            foreach (var guest in fernGuests)
            {
                if (!guest) continue;
                foreach (var animator in guest.GetComponentsInChildren<HatchlingLocomotionAnimator>(true))
                    animator.SetSocialActivityPose(false, HavenActivityPose.Sit);
                // The guest's display name is parsed as a `HavenFriend` to test party membership.
                // A name that does not parse counts as not in the party.
                bool inParty = guest.Identity &&
                    System.Enum.TryParse(guest.Identity.DisplayName, out HavenFriend friend) &&
                    FernParty && FernParty.OwnsCurrentSave && FernParty.State.Contains(friend);
                // The guest is released back to following only when this controller owns the save,
                // the guest is still in the party, and no journey story is active.
                guest.EndJourneyActivity(this,
                    OwnsCurrentSave && inParty && !HavenJourneyPartyController.HasActiveStory());
            }
            fernGuests.Clear();
            fernMealSpecies = null;
            if (fernServings)
            {
                // The servings are deactivated first because Unity's `Destroy` takes effect only
                // later in the frame, which would leave them visible until then.
                fernServings.SetActive(false);
                Destroy(fernServings);
            }
            fernServings = null;
        }

        /// <summary>
        /// Full teardown of the outing. It also drops the cached site asset and player, so they are
        /// looked up again on next use.
        /// </summary>
        private void ClearFernOuting()
        {
            EndFernPicnic();
            if (fernSiteRoot) Destroy(fernSiteRoot);
            fernSiteRoot = null;
            fernPlayer = null;
            fernSites = null;
        }

        /// <summary>
        /// Three occasion handlers share the household meal event, and each receives the day and
        /// the actual company count.
        /// </summary>
        private void OnEnable()
        {
            HavenHouseholdMealService.DailyMealShared += RecordFernSharedCare;
            HavenHouseholdMealService.DailyMealShared += RecordPersonalWelcomeMeal;
            HavenHouseholdMealService.DailyMealShared += RecordCommunityMeal;
        }

        /// <summary>
        /// Garden planting is in progress exactly while `gardenRecovery` holds Rosie's controller.
        /// </summary>
        public bool IsPlantingGarden => gardenRecovery != null;
        public Transform IslandFlowerAnchor => islandFlowerAnchor;
        public Transform HomeFlowerAnchor => homeFlowerAnchor;

        /// <summary>
        /// Per-frame windflower driver. Without ownership of the save or the unlocked mission, it
        /// tears down planting and flowers. Otherwise it builds the flowers once, syncs their
        /// visibility with the saved state, sways them with the wind and advances any planting.
        /// </summary>
        private void UpdateWindFlowers()
        {
            if (!OwnsCurrentSave || !HavenBirthdayMissions.Unlocked("haven-flowers-that-hear-the-wind"))
            {
                EndGardenPlanting();
                ClearWindFlowers();
                return;
            }
            // Resources load only once. An invalid asset logs a single warning and disables all
            // windflower features, because the flag is never reset.
            if (!flowerResourcesLoaded)
            {
                flowerResourcesLoaded = true;
                flowerSites = Resources.Load<HavenWindFlowerSites>("HavenWindFlowerSites");
                flowerWeather = GetComponent<HavenWeatherController>();
                if (flowerSites == null || !flowerSites.IsValid)
                {
                    Debug.LogWarning(
                        "Haven windflower sites/art missing; no discovery or planting awarded.", this);
                }
            }
            if (flowerSites == null || !flowerSites.IsValid) return;

            // The root is created in this object's scene. It is reparented under the first
            // `Generated` root's `Sanctuary` child when one exists, and left at the scene root
            // otherwise.
            if (flowerRoot == null)
            {
                flowerRoot = new GameObject("Haven Community Windflowers");
                SceneManager.MoveGameObjectToScene(flowerRoot, gameObject.scene);
                foreach (var root in gameObject.scene.GetRootGameObjects())
                    if (root.name == "Generated")
                    {
                        var sanctuary = root.transform.Find("Sanctuary");
                        if (!sanctuary) break;
                        flowerRoot.transform.SetParent(sanctuary, false);
                        break;
                    }
                // Creates a named child of `flowerRoot` at a world position.
                Transform Anchor(string name, Vector3 point)
                {
                    var anchor = new GameObject(name);
                    anchor.transform.SetParent(flowerRoot.transform, false);
                    anchor.transform.position = point;
                    return anchor.transform;
                }
                islandFlowerAnchor = Anchor(
                    "Rosie's island discovery", flowerSites.DiscoveryPoint);
                homeFlowerAnchor = Anchor(
                    "Rosie's Haven planting", flowerSites.PlantingPoint);
                // The home flowers anchor sits at the origin, so the home flowers keep their world
                // positions and can be shown or hidden as one group.
                homeFlowers = Anchor("Permanent Haven windflowers", Vector3.zero);
                // Indexes 0 to 7 are island flowers under the root. Indexes 8 to 12 are home
                // flowers under `homeFlowers`, taking home points 0 to 4. Each is lifted 0.01
                // units and turned 73 degrees more than the last.
                for (int i = 0; i < 13; i++)
                {
                    var flower = Instantiate(
                        flowerSites.Flower, i < 8 ? flowerRoot.transform : homeFlowers);
                    flower.transform.position = (i < 8
                        ? flowerSites.IslandPoint(i)
                        : flowerSites.HomePoint(i - 8)) + Vector3.up * 0.01f;
                    flower.transform.rotation = Quaternion.Euler(0f, i * 73f, 0f);
                    movingFlowers[i] = flower.transform;
                    // The rest rotation is stored so sway is applied as an offset from it, not
                    // compounded each frame.
                    flowerRest[i] = flower.transform.rotation;
                }
            }

            // Home flowers appear only after the garden is planted.
            homeFlowers.gameObject.SetActive(state.Workshop.GardenPlanted);
            int day = clock.CalendarDate.TotalDays;
            // Flower 7 stands for today's island gathering (slot 0) and flower 12 for the home
            // gathering (slot 1). Each hides once gathered for the current day.
            movingFlowers[7].gameObject.SetActive(!state.Workshop.WindFlowersGathered(day, 0));
            movingFlowers[12].gameObject.SetActive(!state.Workshop.WindFlowersGathered(day, 1));
            // Without a weather controller, the wind is 0.15. That gives a pitch sway of 1.5 +
            // 0.15 × 4 = 2.1 degrees, plus a fixed 1.2-degree roll.
            float wind = flowerWeather ? flowerWeather.WindAmount : .15f;
            if (Time.timeScale > 0f)
                for (int i = 0; i < movingFlowers.Length; i++)
                    if (movingFlowers[i] && movingFlowers[i].gameObject.activeInHierarchy)
                        movingFlowers[i].rotation = flowerRest[i] *
                            Quaternion.Euler(Mathf.Sin(Time.time * 1.3f + i * .61f) * (1.5f + wind * 4f), 0f,
                                Mathf.Sin(Time.time * .8f + i * .4f) * 1.2f);
            UpdateGardenPlanting();
        }

        /// <summary>
        /// Checks whether Rosie and the player are at the island spot or the home spot.
        /// `requireFollowing` true asks for Rosie following in the party. False asks for her to be
        /// inside the current planting activity.
        /// </summary>
        private bool RosieAtFlowerSite(bool home, bool requireFollowing)
        {
            // Any other shared activity or an active journey story blocks the flower site. Without
            // `requireFollowing`, planting must already be running.
            if (!OwnsCurrentSave || IsSharingFamilyGift || IsSharingIslandPicnic ||
                flowerSites == null || !flowerSites.IsValid ||
                IsCraftingGift || IsSharingQuietCompany ||
                HavenJourneyPartyController.HasActiveStory() ||
                (!requireFollowing && !IsPlantingGarden)) return false;
            var company = HavenJourneyPartyController.Active;
            var rosie = FindCommunityFriend(HavenFriend.Rosie);
            var player = GameObject.FindGameObjectWithTag("Player");
            if (company == null || company.State == null ||
                !company.State.Contains(HavenFriend.Rosie) ||
                company.IsCampActivityActive || company.IsPractisingSwimming ||
                company.IsReturningFromSwimmingPractice ||
                !rosie || !player) return false;
            Vector3 spot = home ? flowerSites.PlantingPoint : flowerSites.DiscoveryPoint;
            // The spot must have a known water surface and stand more than 0.05 units above it.
            if (!LocalWaterSurface.TryGetSurfaceAt(spot, out float surfaceY) ||
                surfaceY + .05f >= spot.y) return false;
            var recovery = rosie.GetComponent<DragonetteRecoveryController>();
            var care = rosie.GetComponent<DragonetteCareController>();
            var play = rosie.GetComponent<DragonetteSocialActivityController>();
            var walk = rosie.GetComponent<global::FollowMyLeader>();
            // Rosie must have no assignment, traversal or carrying. Arrival care must be complete,
            // play not busy, no shared swimming or flight, and she must be within 6 units of the
            // player.
            if (!recovery || (requireFollowing
                    ? recovery.State != DragonetteRecoveryState.ResidentFollowing
                    : recovery != gardenRecovery || !recovery.IsPerformingResidentActivity) ||
                recovery.IsTreeTraversalActive || recovery.HasActiveAssignment ||
                recovery.IsCarriedByPlayer ||
                (care != null && !care.ArrivalCareComplete) ||
                (play != null && play.IsBusy) ||
                (walk != null && (walk.IsSharingSwimming || walk.IsSharingFlight)) ||
                Vector3.Distance(rosie.transform.position, player.transform.position) > 6f) return false;
            // The final check is the player's distance to the spot against `GreetingDistance`.
            return Vector3.Distance(player.transform.position, spot) <= GreetingDistance;
        }

        /// <summary>
        /// Discovery needs no planting in progress and Rosie following at the island spot.
        /// </summary>
        public bool CanDiscoverWindFlowers
        {
            get
            {
                return !IsPlantingGarden && RosieAtFlowerSite(false, true);
            }
        }

        /// <summary>
        /// Planting needs the garden learned but not yet planted, with Rosie following at the home
        /// spot.
        /// </summary>
        public bool CanPlantWindFlowers
        {
            get
            {
                return !IsPlantingGarden && State != null && state.Workshop.GardenLearned &&
                    !state.Workshop.GardenPlanted &&
                    RosieAtFlowerSite(true, true);
            }
        }

        public bool CanGatherHomeFlowers
        {
            get
            {
                return !IsPlantingGarden && State != null && state.Workshop.GardenPlanted &&
                    RosieAtFlowerSite(true, true);
            }
        }

        /// <summary>
        /// Discovery on the copy is followed by either learning the garden or gathering today's
        /// island flowers. If the second step fails, the copy, including the discovery, is
        /// discarded.
        /// </summary>
        public bool TryDiscoverWindFlowers(bool learn)
        {
            if (Time.timeScale <= 0f || !CanDiscoverWindFlowers ||
                !HavenOccasionsState.TryRead(state.ToJson(), out var next)) return false;
            next.Workshop.DiscoverWindFlowers();
            if (!(learn ? next.Workshop.LearnGarden() :
                next.Workshop.GatherWindFlowers(
                    clock.CalendarDate.TotalDays, 0))) return false;
            state = next;
            return SaveChanges();
        }
        /// <summary>
        /// Gathers today's home flowers in slot 1, which `UpdateWindFlowers` uses to hide flower
        /// 12.
        /// </summary>
        public bool TryGatherHomeFlowers()
        {
            if (Time.timeScale <= 0f || !CanGatherHomeFlowers ||
                !HavenOccasionsState.TryRead(state.ToJson(), out var next) ||
                !next.Workshop.GatherWindFlowers(
                    clock.CalendarDate.TotalDays, 1)) return false;
            state = next;
            return SaveChanges();
        }
        /// <summary>
        /// Starts a 6-second planting with Rosie anchored at the home planting point. It is refused
        /// during a gale gathering.
        /// </summary>
        public bool TryBeginGardenPlanting()
        {
            if (Time.timeScale <= 0f || IsGaleGatheringActive || !CanPlantWindFlowers)
                return false;
            var friend = FindCommunityFriend(HavenFriend.Rosie);
            var recovery = friend.GetComponent<DragonetteRecoveryController>();
            // The player transform and start time are stored only after Rosie accepts the
            // activity, so `IsPlantingGarden` never reports true for a refused start.
            if (!recovery.TryBeginJourneyActivity(this, homeFlowerAnchor)) return false;
            gardenRecovery = recovery;
            gardenPlayer = GameObject.FindGameObjectWithTag("Player").transform;
            gardenStarted = Time.time;
            friend.GetComponent<DragonetteSocialActivityPresentation>()
                ?.ShowOccasionResponse("Let's give these a little place at Haven.", 6f);
            return true;
        }
        /// <summary>
        /// Keeps Rosie held near the player while she stays valid at the home spot. After 6 scaled
        /// seconds it plants the garden on a state copy, saves, and reveals the home flowers.
        /// </summary>
        private void UpdateGardenPlanting()
        {
            if (!IsPlantingGarden) return;
            if (!RosieAtFlowerSite(true, false) ||
                !gardenRecovery.HoldWithinResidentActivity(this, gardenPlayer.position)) { EndGardenPlanting();
                return; }
            // Paused frames neither advance nor finish planting, because `Time.time` is scaled.
            if (Time.timeScale <= 0f || Time.time - gardenStarted < 6f) return;
            if (HavenOccasionsState.TryRead(state.ToJson(), out var next) &&
                next.Workshop.PlantGarden()) { state = next; SaveChanges();
                homeFlowers.gameObject.SetActive(true); }
            // Planting ends whether or not `PlantGarden` accepted the change.
            EndGardenPlanting();
        }
        public void CancelGardenPlanting() => EndGardenPlanting();
        /// <summary>
        /// Rosie returns to following only if this controller owns the save, she is still in the
        /// active company, and no story is running.
        /// </summary>
        private void EndGardenPlanting()
        {
            if (gardenRecovery)
            {
                var company = HavenJourneyPartyController.Active;
                gardenRecovery.EndJourneyActivity(this,
                    OwnsCurrentSave && company && company.State != null &&
                    company.State.Contains(HavenFriend.Rosie) &&
                    !HavenJourneyPartyController.HasActiveStory());
            }
            gardenRecovery = null;
            gardenPlayer = null;
        }
        /// <summary>
        /// Destroys the flower objects and clears every anchor and flower reference. The loaded
        /// sites and the load flag are kept, so a rebuild reuses them.
        /// </summary>
        private void ClearWindFlowers()
        {
            if (flowerRoot)
            {
                flowerRoot.SetActive(false);
                Destroy(flowerRoot);
            }
            flowerRoot = null;
            islandFlowerAnchor = homeFlowerAnchor = homeFlowers = null;
            for (int i = 0; i < movingFlowers.Length; i++)
                movingFlowers[i] = null;
        }

        /// <summary>
        /// While a gale gathering is active, the diagnostic is computed live. Otherwise the last
        /// stored one is returned.
        /// </summary>
        internal string GaleGatheringDiagnostic => IsGaleGatheringActive
            ? GatheringDiagnostic()
            : lastGatheringDiagnostic;
    }
}
