/*
 * Runs a cat companion through a saved four-stage recovery (0 not yet met, 1 greeted, 2 carried on
 * the player's back, 3 living at Haven) and its life afterwards. Update reads the stage from
 * SyncedPlayerPrefs every frame. It then roams the cabin waypoints, holds a still pose while the
 * cat is carried, or runs the home loop of hunger, following and steered walking, while LateUpdate
 * pins a carried cat to a bone of the player's rig. TryInteract advances the stage, and feeding in
 * stage 1 or at home goes through TryServeVisibleFish, which takes one fish from inventory and
 * shows it shrinking at the cat's mouth. Each frame a priority chain picks a voice need, and
 * shared and per-need cooldowns gate it. Two static slots, the default cabin cat and the one set
 * up by ConfigureRecovery, back the static compass and stage queries.
 */
using System.Linq;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Creatures.Moonlight;
using DradeRa.Persistence;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Missions
{
    /// <summary>
    /// Visible cat wander, meow needs, eating, and Birchrest homecoming.
    /// </summary>
    public sealed class CabinCat : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Matches the key that InitializeHomeLife and SaveHunger build only while progressPrefix
        /// keeps its default value; a prefix set through ConfigureRecovery stores hunger under its
        /// own key.
        /// </summary>
        public const string HungerSaveKey = "DradeRa.CabinCat.HungerSeconds";
        /// <summary>
        /// Default value of missionId, and the id that makes TryGetCompassTarget pick the default
        /// instance rather than moonlightInstance.
        /// </summary>
        public const string MissionId = "gale-island-cat";
        Terrain[] homeTerrains;
        Transform homeFollowTarget;
        /// <summary>
        /// hungerSeconds counts down to zero, and zero means hungry; the other five are Time.time
        /// deadlines compared against the current time.
        /// </summary>
        float hungerSeconds, homeEatUntil, nextHomeChoice, nextMeow, nextHungerSave, homePauseUntil;
        bool homeLifeInitialized;
        AudioSource meowSource;
        bool havenHomeResolved;
        GameObject mealVisual;
        Vector3 mealScale;
        float mealElapsed, mealDuration;
        /// <summary>
        /// While this is set, Update returns at once, so the outing owner alone drives the pose
        /// through ShowSharedOutingPose; outingHome and outingRotation hold the transform restored
        /// by EndSharedOuting.
        /// </summary>
        Object outingOwner;
        Vector3 outingHome;
        Quaternion outingRotation;
        /// <summary>
        /// Static, so every instance shares one cache that is loaded on first use and indexed by
        /// the integer value of CatVoiceNeed.
        /// </summary>
        static AudioClip[] voiceClips;
        /// <summary>
        /// nextAnyVoice is the cooldown shared by all needs, blockedFollowSeconds counts frames of
        /// failed home steering, and mealVoicePendingUntil keeps retrying the contentment voice
        /// after a meal.
        /// </summary>
        float nextAnyVoice, blockedFollowSeconds, mealVoicePendingUntil;
        bool playerWasNear;
        [SerializeField] Transform cat;
        [SerializeField] Animation animationPlayer;
        [SerializeField] Vector3 havenPosition;
        [SerializeField] Vector3[] cabinWaypoints;
        /// <summary>
        /// instance belongs to the first cat to wake that is not reconfigured; moonlightInstance
        /// belongs to the cat last passed through ConfigureRecovery.
        /// </summary>
        static CabinCat instance, moonlightInstance;
        MoonlightLife islandLife;
        /// <summary>
        /// Seconds the player has stood still between 6 m and 10 m away; the Moonlight greeting in
        /// TryInteract needs at least 8.
        /// </summary>
        float patientSeconds;
        Vector3 lastPlayerPosition;
        Transform player, homeTarget, carryAnchor;
        /// <summary>
        /// Seat position and rotation stored in carryAnchor's space, so the cat follows the bone's
        /// animation without the torso being rescanned.
        /// </summary>
        Vector3 carryBoneOffset;
        Quaternion carryBoneRotation;
        DragonetteRecoveryController fern;
        Vector3 destination;
        /// <summary>
        /// readyAt blocks interaction and roaming for a short settling time after each stage step;
        /// resolveAt rate-limits Resolve to once every 2 s.
        /// </summary>
        float nextBehaviour, readyAt, resolveAt;
        int waypoint;
        string pose;
        DragonGroundShadow groundShadow;
        float shadowAlpha;
        DragonetteEyeAnimator eyeExpression;
        [SerializeField] string missionId = MissionId;
        /// <summary>
        /// Every saved key is built from progressPrefix plus a suffix (".Stage", ".RecoveryFed",
        /// ".HungerSeconds").
        /// </summary>
        string progressPrefix = "DradeRa.CabinCat", catName = "Sunny";
        [SerializeField, Min(5f)] float homeRoamingRadius = 30f;
        [SerializeField, Min(0.1f)] float homeWalkSpeed = 0.95f;
        /// <summary>
        /// Range in seconds for hunger after a home meal; each end is raised to at least 30 when
        /// used, so the defaults give 300 to 480 s.
        /// </summary>
        [SerializeField] Vector2 mealIntervalSeconds = new(300f, 480f);
        /// <summary>
        /// Headings tried in this order when a home step is blocked: straight first, then 40° to
        /// each side, then 75°.
        /// </summary>
        static readonly float[] HomeSteeringAngles = { 0f, 40f, -40f, 75f, -75f };
        /// <summary>
        /// Both sized 7 to match voiceClips and indexed by (int)CatVoiceNeed: per-need cooldown
        /// deadlines and play counts.
        /// </summary>
        readonly float[] nextVoice = new float[7];
        readonly int[] voiceCounts = new int[7];

        /// <summary>
        /// False until the home loop has loaded the saved hunger, so a fresh scene does not report
        /// hunger before the load.
        /// </summary>
        public bool IsHungry => Home && homeLifeInitialized && hungerSeconds <= 0f;
        public Transform HomeFollowTarget => homeFollowTarget;
        public float HungerSeconds => hungerSeconds;
        public int MeowsPlayed { get; private set; }

        /// <summary>Confirms that this exact cat can reach Haven without clipping or falling into unrelated geometry.</summary>
        public bool ResolveHavenHome()
        {
            // Once a spot is found, later calls return true without searching again, so
            // havenPosition stays fixed.
            if (havenHomeResolved) return true;
            homeTerrains = Terrain.activeTerrains.Where(t => t.drawHeightmap).ToArray();
            Vector3 requestedHome = havenPosition;
            // Searches rings spreading out from the authored spot: ring 0 is one sample at the
            // spot itself, and rings 1 to 12 have 16 samples each, 1.5 m apart, so the search
            // reaches 18 m across 193 candidates.
            for (var ring = 0; ring <= 12; ring++)
            for (var sample = 0; sample < (ring == 0 ? 1 : 16); sample++)
            {
                // The 0.37 rad twist per ring staggers samples between rings; for example ring 2,
                // sample 4 lies at π/2 + 0.74 rad, 3 m out.
                float angle = sample * Mathf.PI * 2f / (ring == 0 ? 1 : 16) + ring * .37f;
                Vector3 candidate = requestedHome + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring * 1.5f;
                // Rejects points off every terrain, with ground at or below 10.8 m, or with a
                // slope steeper than normal.y 0.9 (about 26°).
                if (!TryHomeTerrain(candidate, out float floor, out Vector3 normal) || floor <= 10.8f || normal.y < .9f) continue;
                // Sits the cat 5 mm above the sampled ground.
                candidate.y = floor + .005f;
                // Rejects the point if a 0.35 m capsule from 0.2 m to 0.9 m above it overlaps
                // anything except terrain, this object's own children, another cat, a recovering
                // dragonette or a WowDragonController.
                if (Physics.OverlapCapsule(candidate + Vector3.up * .2f, candidate + Vector3.up * .9f, .35f, ~0, QueryTriggerInteraction.Ignore).Any(c => !(c is TerrainCollider) && !c.transform.IsChildOf(transform) && !c.GetComponentInParent<CabinCat>() && !c.GetComponentInParent<DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>() && !c.GetComponentInParent<WowDragonController>())) continue;
                int clearWallSides = 0;
                // Casts from four diagonal corners 3 m out and 1.5 m up toward a point 0.4 m above
                // the candidate, a ray of about 4.38 m; a side counts as clear when no ray hit is
                // outside the excluded creatures.
                foreach (Vector3 side in new[] { new Vector3(3f, 1.5f, 3f), new Vector3(-3f, 1.5f, 3f), new Vector3(3f, 1.5f, -3f), new Vector3(-3f, 1.5f, -3f) })
                {
                    Vector3 outside = candidate + side, inward = candidate + Vector3.up * .4f - outside;
                    if (!Physics.RaycastAll(outside, inward.normalized, inward.magnitude, ~0, QueryTriggerInteraction.Ignore)
                        .Any(c => !c.collider.transform.IsChildOf(transform) && !c.collider.GetComponentInParent<CabinCat>() && !c.collider.GetComponentInParent<DradeRa.Creatures.Dragonettes.DragonetteRecoveryController>() && !c.collider.GetComponentInParent<WowDragonController>())) clearWallSides++;
                }
                // At least three of the four diagonals must be clear, so one blocking wall or rock
                // is tolerated and two are not.
                if (clearWallSides < 3) continue;
                havenPosition = candidate;
                havenHomeResolved = true;
                Debug.Log($"CAT_HAVEN_HOME {catName} position={havenPosition} terrainGrounded=True clear=True", this);
                return true;
            }
            Debug.LogError($"No clear dry Haven home found for {catName} around {requestedHome}", this);
            return false;
        }

        /// <summary>
        /// Uses the first terrain in homeTerrains whose XZ footprint contains the point and returns
        /// world-space ground height and the interpolated surface normal; homeTerrains must be
        /// filled before the first call.
        /// </summary>
        bool TryHomeTerrain(Vector3 point, out float floor, out Vector3 normal)
        {
            foreach (Terrain terrain in homeTerrains)
            {
                Vector3 local = point - terrain.transform.position, size = terrain.terrainData.size;
                if (local.x < 0f || local.z < 0f || local.x > size.x || local.z > size.z) continue;
                floor = terrain.SampleHeight(point) + terrain.transform.position.y;
                normal = terrain.terrainData.GetInterpolatedNormal(local.x / size.x, local.z / size.z);
                return true;
            }
            floor = 0f; normal = Vector3.zero; return false;
        }

        /// <summary>
        /// Runs once per component; the homeTerrains refresh keeps home steering working even when
        /// ResolveHavenHome returned early on an earlier resolve.
        /// </summary>
        void InitializeHomeLife()
        {
            if (homeLifeInitialized) return;
            homeLifeInitialized = true;
            homeTerrains = Terrain.activeTerrains.Where(t => t.drawHeightmap).ToArray();
            // A missing save gives 240 s before the first hunger, and a negative stored value is
            // clamped to zero, which means hungry at once.
            hungerSeconds = Mathf.Max(0, DradeRa.Persistence.SyncedPlayerPrefs.GetInt(DradeRaSave.Key(progressPrefix + ".HungerSeconds"), 240));
            nextHungerSave = Time.time + 30f;
            InitializeVoice();
        }

        /// <summary>
        /// Removes any meal left mid-bite and writes hunger, so the countdown survives the
        /// component being disabled.
        /// </summary>
        void OnDisable()
        {
            ClearMealVisual();
            SaveHunger();
        }
        void OnApplicationPause(bool paused) { if (paused) SaveHunger(); }
        void OnApplicationQuit() => SaveHunger();
        /// <summary>
        /// Writes nothing before the home loop has loaded hunger or before stage 3, so an unloaded
        /// zero never overwrites the saved value.
        /// </summary>
        void SaveHunger()
        {
            if (!homeLifeInitialized || !Home) return;
            // Rounds up, so 0.2 s left is stored as 1 and a cat that is almost hungry does not
            // reload as hungry.
            DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.Key(progressPrefix + ".HungerSeconds"), Mathf.CeilToInt(hungerSeconds));
            DradeRa.Persistence.SyncedPlayerPrefs.Save();
        }

        /// <summary>
        /// Flat distance on the XZ plane only; height is ignored, so a target right above Haven
        /// still counts as inside.
        /// </summary>
        bool InsideHome(Vector3 position) =>
            Vector2.Distance(new Vector2(position.x, position.z), new Vector2(havenPosition.x, havenPosition.z)) <= homeRoamingRadius;

        /// <summary>
        /// A target qualifies only if active, within the roaming radius, over a home terrain whose
        /// ground is above 10.8 m, and within 2 m of that ground, so a target high in the air is
        /// not followed.
        /// </summary>
        bool CanFollowHome(Transform target)
        {
            if (!target || !target.gameObject.activeInHierarchy || !InsideHome(target.position)) return false;
            foreach (Terrain terrain in homeTerrains)
            {
                Vector3 local = target.position - terrain.transform.position, size = terrain.terrainData.size;
                if (local.x < 0f || local.z < 0f || local.x > size.x || local.z > size.z) continue;
                float floor = terrain.SampleHeight(target.position) + terrain.transform.position.y;
                return floor > 10.8f && Mathf.Abs(target.position.y - floor) < 2f;
            }
            return false;
        }

        /// <summary>
        /// Called each frame from Update while the cat is home; it ticks hunger, plays the eating
        /// poses, chooses whom to follow, then steps toward that target or toward Haven.
        /// </summary>
        void UpdateHomeLife()
        {
            InitializeHomeLife();
            // Hunger stops while the game is paused or a mission modal is open.
            if (Time.deltaTime <= 0f || MissionTimelineController.IsModalOpen) return;
            hungerSeconds = Mathf.Max(0f, hungerSeconds - Time.deltaTime);
            // Saves hunger every 30 s of play, not every frame.
            if (Time.time >= nextHungerSave) { SaveHunger(); nextHungerSave = Time.time + 30f; }
            // During the 3.5 s after a meal the cat stays put: Sniff while more than 1.5 s remain,
            // then Groom.
            if (Time.time < homeEatUntil)
            {
                Play(homeEatUntil - Time.time > 1.5f ? "Sniff" : "Groom");
                return;
            }
            // Hunger meows need the player within 18 m, the same as the audio source's max
            // distance, and repeat every 25 to 39 s because the integer Random.Range excludes its
            // upper bound.
            if (IsHungry && player && Vector3.Distance(player.position, cat.position) < 18f && Time.time >= nextMeow)
            {
                TryVoice(CatVoiceNeed.Hunger);
                nextMeow = Time.time + Random.Range(25, 40);
            }
            // Picks a new target when its timer runs out, when the current target is no longer
            // followable, or at once when a hungry cat can reach the player but is following
            // something else.
            if (Time.time >= nextHomeChoice || (homeFollowTarget && !CanFollowHome(homeFollowTarget)) || (IsHungry && CanFollowHome(player) && homeFollowTarget != player))
            {
                bool fernNear = CanFollowHome(player), dragonetteNear = fern && CanFollowHome(fern.transform);
                // The first flag tests the player and the second tests the dragonette; the player
                // wins when hungry, when the dragonette is out of reach, or 65% of the time, and
                // if neither can be followed the target is null, which means Haven itself.
                homeFollowTarget = fernNear && (IsHungry || !dragonetteNear || Random.value < .65f) ? player : dragonetteNear ? fern.transform : null;
                nextHomeChoice = Time.time + Random.Range(12, 25);
                if (!IsHungry && Random.value < .22f) { homePauseUntil = Time.time + Random.Range(3, 6); Play(Random.value < .5f ? "Sniff" : "Groom"); }
            }
            if (!IsHungry && Time.time < homePauseUntil) return;
            Vector3 toFollow = (homeFollowTarget ? homeFollowTarget.position : havenPosition) - cat.position; toFollow.y = 0f;
            // Keeps 1.8 m from a followed body and comes within 0.6 m of the Haven spot.
            float stopDistance = homeFollowTarget ? 1.8f : .6f;
            if (toFollow.magnitude <= stopDistance)
            {
                blockedFollowSeconds = 0f;
                Play("Watch");
                // Turns only when the flat offset is longer than 0.1 m (squared 0.01), so
                // LookRotation never gets a zero vector.
                if (toFollow.sqrMagnitude > BackClearance)
                    cat.rotation = Quaternion.RotateTowards(cat.rotation, Quaternion.LookRotation(toFollow), 90f * Time.deltaTime);
                return;
            }
            foreach (float side in HomeSteeringAngles)
            {
                Vector3 direction = Quaternion.AngleAxis(side, Vector3.up) * toFollow.normalized;
                // Limits the step so it stops exactly at stopDistance instead of overshooting; for
                // example 0.95 m/s at 0.02 s per frame gives 0.019 m.
                float distance = Mathf.Min(homeWalkSpeed * Time.deltaTime, toFollow.magnitude - stopDistance);
                Vector3 safe = CharacterCollisionPolicy.ResolveStep(cat, cat.position, cat.position + direction * distance);
                Vector3 movement = Vector3.ProjectOnPlane(safe - cat.position, Vector3.up);
                // Skips a heading if collision resolution leaves no real motion, the step leaves
                // the roaming circle, or a 0.14 m sphere at 0.35 m height hits something within
                // the step plus 0.18 m.
                if (movement.sqrMagnitude < 1e-6f || !InsideHome(safe) || Physics.SphereCast(cat.position + Vector3.up * .35f, .14f, direction, out _, distance + .18f, ~0, QueryTriggerInteraction.Ignore)) continue;
                // Then needs terrain under the step with a slope gentler than normal.y 0.75,
                // ground above 10.8 m, and no more than 0.3 m of rise or drop from the current
                // height.
                if (!TryHomeTerrain(safe, out float floor, out Vector3 normal) || normal.y < .75f || floor <= 10.8f || Mathf.Abs(floor - cat.position.y) > .3f) continue;
                blockedFollowSeconds = 0f; cat.position = new Vector3(safe.x, floor + .005f, safe.z);
                cat.rotation = Quaternion.RotateTowards(cat.rotation, Quaternion.LookRotation(direction), 150f * Time.deltaTime);
                Play("Walk"); return;
            }
            // Every heading failed this frame; after 4 s of this UpdateVoiceNeeds raises a
            // Distress voice.
            blockedFollowSeconds += Time.deltaTime;
            Play("Watch");
        }
        /// <summary>
        /// Feeding at home needs a hungry cat, the player within 4 m, no meal already under way,
        /// and context input not blocked by the timeline.
        /// </summary>
        bool TryFeedAtHome()
        {
            if (!player || !cat || !IsHungry || Time.time < homeEatUntil || Vector3.Distance(player.position, cat.position) > 4f || MissionTimelineController.BlocksContextInput) return false;
            // With no fish to show or take, the cat voices distress and stays hungry.
            if (!TryServeVisibleFish(3.5f)) { TryVoice(CatVoiceNeed.Distress); return false; }
            // Sets the next hunger delay; with the defaults this is between 300 and 480 s.
            hungerSeconds = Random.Range(Mathf.Max(30f, mealIntervalSeconds.x), Mathf.Max(30f, mealIntervalSeconds.y));
            // Aligning the next target choice with the end of the meal makes the cat pick a target
            // as soon as eating ends, and clearing the pause stops an old pause from delaying it.
            homeEatUntil = Time.time + 3.5f; readyAt = Time.time + 3f; homePauseUntil = 0f; nextHomeChoice = homeEatUntil;
            RequestMealVoice(); SaveHunger(); Play("Sniff"); return true;
        }
        public bool HasVisibleMeal => mealVisual && mealVisual.activeInHierarchy;
        public float MealProgress => mealDuration > 0f ? Mathf.Clamp01(mealElapsed / mealDuration) : 0f;

        /// <summary>
        /// Shows a fish at the cat's mouth for the given duration and takes it from inventory only
        /// after the visual is placed, so any early return leaves inventory untouched.
        /// </summary>
        bool TryServeVisibleFish(float duration)
        {
            // Raw fish is tried first; cooked fish is used only when no raw fish can be peeked.
            bool raw = DradeRaSave.TryPeekRawFishSpecies(out FantasyFishSpecies species);
            if (!raw && !DradeRaSave.TryPeekCookedFishSpecies(out species)) return false;
            // Only two meal models exist: Guppy uses its own, and every other species uses the
            // Clownfish one.
            GameObject source = Resources.Load<GameObject>("HavenGatheringMeal/" + (species == FantasyFishSpecies.Guppy ? "Guppy" : "Clownfish"));
            // The first child of the loaded resource is what gets copied, so a resource with no
            // children counts as having no meal.
            if (!source || source.transform.childCount == 0) return false;
            ClearMealVisual(); mealVisual = Object.Instantiate(source.transform.GetChild(0).gameObject);
            mealVisual.name = catName + " eating " + species;
            // The copy is display only: its scripts and colliders are switched off so it runs no
            // behaviour and blocks nothing.
            foreach (MonoBehaviour script in mealVisual.GetComponentsInChildren<MonoBehaviour>()) script.enabled = false;
            foreach (Collider collider in mealVisual.GetComponentsInChildren<Collider>()) collider.enabled = false;
            Renderer[] renderers = mealVisual.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) { ClearMealVisual(); return false; }
            Bounds bounds = renderers[0].bounds; foreach (Renderer r in renderers) bounds.Encapsulate(r.bounds);
            // The longest side of the combined renderer bounds sets the scale; below 1 mm the
            // model is treated as unusable.
            float longest = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            if (longest < .001f) { ClearMealVisual(); return false; }
            const float catLength = .28f;
            // Scales the fish so its longest side is 0.28 m; a 1.4 m model is scaled by 0.2.
            mealVisual.transform.localScale *= catLength / longest;
            // Bounds are measured again because scaling moved and shrank them.
            bounds = renderers[0].bounds; foreach (Renderer r in renderers) bounds.Encapsulate(r.bounds);
            Mesh mouthMesh = new(); var mouthRenderer = cat.GetComponentInChildren<SkinnedMeshRenderer>();
            if (!mouthRenderer) { Object.Destroy(mouthMesh); ClearMealVisual(); return false; }
            // Bakes the cat's posed skin and takes the farthest vertex along the cat's forward
            // axis as the nose tip, so placement follows the current animation pose.
            mouthRenderer.BakeMesh(mouthMesh, false); float frontTip = float.NegativeInfinity;
            foreach (Vector3 vertex in mouthMesh.vertices) frontTip = Mathf.Max(frontTip, cat.InverseTransformPoint(mouthRenderer.transform.TransformPoint(vertex)).z);
            Object.Destroy(mouthMesh);
            // The mouth point lies 8 cm ahead of the nose tip and 2 cm up, in world space.
            Vector3 mouth = cat.position + cat.forward * (frontTip + .08f) + Vector3.up * .02f;
            // Moves the fish so the bottom centre of its bounds rests on the mouth point.
            mealVisual.transform.position += mouth - new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            // Parenting with worldPositionStays keeps the placed pose, and the resulting local
            // scale is saved as the full size used for shrinking.
            mealVisual.transform.SetParent(cat, true); mealScale = mealVisual.transform.localScale;
            // Takes the fish only now, from the same raw or cooked pool that was peeked, and
            // removes the visual if that take fails.
            if (!(raw ? DradeRaSave.TryTakeRawFishForCooking() : DradeRaSave.TryConsumeCookedFish()))
                { ClearMealVisual(); return false; }
            mealElapsed = 0f; mealDuration = duration;
            Debug.Log($"CAT_MEAL {catName} species={species} raw={raw} visible=True", this);
            return true;
        }
        /// <summary>
        /// Advances only in real play time, not while paused or while a modal is open, and removes
        /// the fish once the duration has passed.
        /// </summary>
        void UpdateMealVisual()
        {
            if (!mealVisual || Time.timeScale <= 0f || Time.deltaTime <= 0f || MissionTimelineController.IsModalOpen) return;
            mealElapsed += Time.deltaTime;
            if (mealElapsed >= mealDuration) { ClearMealVisual(); return; }
            // Counts elapsed quarters, so size drops in steps of 1, 0.8, 0.6 and 0.4; for example
            // 2 s into a 3.5 s meal gives progress 0.57, floor 2, so size 0.6.
            float remainingQuarters = Mathf.Floor(MealProgress * 4f);
            mealVisual.transform.localScale = mealScale * (1f - remainingQuarters * .2f);
        }
        /// <summary>
        /// Deactivating first hides the fish in the current frame, since Unity's Destroy takes
        /// effect only at the end of the frame.
        /// </summary>
        void ClearMealVisual() { if (mealVisual) { mealVisual.SetActive(false); Destroy(mealVisual); } mealVisual = null; mealElapsed = mealDuration = 0f; }

        public static CabinCat MoonlightHomeCompanion => moonlightInstance;

        /// <summary>
        /// Only the Moonlight cat, at home, not hungry and with no outing under way, can be
        /// claimed, and one owner holds it at a time.
        /// </summary>
        public bool TryBeginSharedOuting(Object owner)
        {
            if (!owner || outingOwner || !IsMoonlight || !Home || IsHungry) return false;
            // Stores the current spot so EndSharedOuting can put the cat back exactly.
            outingOwner = owner; outingHome = cat.position; outingRotation = cat.rotation; return true;
        }
        public bool ShowSharedOutingPose(Object owner, bool walking)
        {
            if (!owner || outingOwner != owner) return false;
            Play(walking ? "Walk" : Time.time < homeEatUntil ? "Sniff" : "Watch"); return true;
        }
        public bool ReceiveSharedOutingTreat(Object owner)
        {
            if (!owner || outingOwner != owner || !IsMoonlight || !Home) return false;
            // Raises hunger to at least the short end of the meal interval (floored at 30 s)
            // without lowering it and without using any fish.
            hungerSeconds = Mathf.Max(hungerSeconds, Mathf.Max(30f, mealIntervalSeconds.x));
            homeEatUntil = Time.time + 3.5f; nextHomeChoice = homeEatUntil;
            RequestMealVoice(); SaveHunger(); Play("Sniff"); return true;
        }
        /// <summary>
        /// A call from any other owner is ignored, so only the owner can release the cat.
        /// </summary>
        public void EndSharedOuting(Object owner)
        {
            if (outingOwner != owner) return;
            cat.SetPositionAndRotation(outingHome, outingRotation); outingOwner = null; Play("Watch");
        }

        public CatVoiceNeed LastVoiceNeed { get; private set; }
        public int VoiceCount(CatVoiceNeed need) => voiceCounts[(int)need];
        public AudioSource VoiceSource => meowSource;
        /// <summary>
        /// Adds the audio source to the cat model once; clips are loaded from CatVoices by the enum
        /// names of values 0 to 6 and logged when missing.
        /// </summary>
        void InitializeVoice()
        {
            if (meowSource || !cat) return;
            if (voiceClips == null)
            {
                voiceClips = new AudioClip[7];
                for (var i = 0; i < voiceClips.Length; i++)
                {
                    voiceClips[i] = Resources.Load<AudioClip>("CatVoices/" + (CatVoiceNeed)i);
                    if (!voiceClips[i]) Debug.LogError("Missing cat voice recording: " + (CatVoiceNeed)i, this);
                }
            }
            meowSource = cat.gameObject.AddComponent<AudioSource>();
            // Fully 3D, fading linearly to silence between 2 m and 18 m, with no Doppler pitch
            // shift.
            meowSource.playOnAwake = false; meowSource.spatialBlend = 1f; meowSource.rolloffMode = AudioRolloffMode.Linear;
            meowSource.minDistance = 2f; meowSource.maxDistance = 18f; meowSource.volume = .3f; meowSource.dopplerLevel = 0f;
        }
        public bool TryVoice(CatVoiceNeed need)
        {
            InitializeVoice();
            // Plays only while the game is running with no modal open, the player within 18 m,
            // both cooldowns expired, nothing already playing, and a clip present for this need.
            if (!meowSource || !player || !cat || Time.deltaTime <= 0f || MissionTimelineController.IsModalOpen || Vector3.Distance(player.position, cat.position) >= 18f || Time.time < nextAnyVoice || Time.time < nextVoice[(int)need] || meowSource.isPlaying || !voiceClips[(int)need]) return false;
            meowSource.clip = voiceClips[(int)need]; meowSource.pitch = Random.Range(.97f, 1.03f); meowSource.Play();
            // The shared cooldown is the clip length plus 4 s; a 2 s clip played at t=100 blocks
            // every voice until t=106.
            LastVoiceNeed = need; voiceCounts[(int)need]++; MeowsPlayed++; nextAnyVoice = Time.time + meowSource.clip.length + 4f;
            // Per-need cooldown: Distress 45 s, Hunger 30 s, every other need 60 s.
            nextVoice[(int)need] = Time.time + (need == CatVoiceNeed.Distress ? 45 : need == CatVoiceNeed.Hunger ? 30 : 60);
            return true;
        }
        /// <summary>
        /// If the contentment voice cannot play now, UpdateVoiceNeeds keeps retrying it for up to
        /// 10 s.
        /// </summary>
        void RequestMealVoice()
        {
            mealVoicePendingUntil = Time.time + 10f;
            if (TryVoice(CatVoiceNeed.Contentment)) mealVoicePendingUntil = 0f;
        }
        /// <summary>
        /// Runs each frame and asks for at most one voice: the first true branch wins, and
        /// TryVoice's cooldowns decide whether anything is heard.
        /// </summary>
        void UpdateVoiceNeeds()
        {
            if (!cat || !player || Time.deltaTime <= 0f || MissionTimelineController.IsModalOpen) return;
            // While a meal voice is pending, every other need waits and the near-player flag is
            // not updated.
            if (Time.time < mealVoicePendingUntil) { if (TryVoice(CatVoiceNeed.Contentment)) mealVoicePendingUntil = 0f; return; }
            // Within 6 m counts as near; Greeting plays only on the frame the player crosses from
            // outside to inside.
            bool near = Vector3.Distance(player.position, cat.position) < 6f;
            bool issuingMoonlightHazard = islandLife && islandLife.enabled && islandLife.CurrentMood == MoonlightLife.Mood.Wary;
            // The island mood only counts while its component is enabled, and InteractWith and
            // Start disable it once the recovery has begun.
            if (issuingMoonlightHazard) TryVoice(CatVoiceNeed.Caution);
            else if (Home && IsHungry || (Stage == 1 && !Fed)) TryVoice(CatVoiceNeed.Hunger);
            else if (near && !playerWasNear) TryVoice(CatVoiceNeed.Greeting);
            else if (!issuingMoonlightHazard && islandLife && islandLife.enabled && islandLife.CurrentMood == MoonlightLife.Mood.Playful) TryVoice(CatVoiceNeed.Play);
            else if (near && (!islandLife || !islandLife.enabled) && player.TryGetComponent<Rigidbody>(out Rigidbody body) && body.linearVelocity.sqrMagnitude > 6f * 6f) TryVoice(CatVoiceNeed.Caution);
            else if (Home && !IsHungry && Time.time < homePauseUntil && pose == "Sniff") TryVoice(CatVoiceNeed.Play);
            else if (Home && Time.time < homeEatUntil) TryVoice(CatVoiceNeed.Contentment);
            else if (Home && blockedFollowSeconds >= 4f) TryVoice(CatVoiceNeed.Distress);
            else if (near && pose == "Watch" && Stage != 2) TryVoice(CatVoiceNeed.Attention);
            // Stored last so the next frame can detect a new approach.
            playerWasNear = near;
        }

        public string RecoveryMissionId => missionId;
        /// <summary>
        /// Read from saved prefs on each access; 0 to 3 are the recovery stages, and 3 means home.
        /// </summary>
        int Stage => DradeRa.Persistence.SyncedPlayerPrefs.GetInt(DradeRaSave.Key(progressPrefix + ".Stage"), 0);
        bool Home => Stage == 3;
        bool Fed => Stage >= 2 || DradeRa.Persistence.SyncedPlayerPrefs.GetInt(DradeRaSave.Key(progressPrefix + ".RecoveryFed"), 0) == 1;
        bool IsMoonlight => missionId == "fern-moonlight-recovery";
        /// <summary>
        /// These static queries always read the fixed Moonlight prefix, whatever any instance has
        /// been configured with.
        /// </summary>
        public static bool MoonlightIsHome => DradeRa.Persistence.SyncedPlayerPrefs.GetInt(DradeRaSave.Key("DradeRa.MoonlightRecovery.Stage"), 0) == 3;
        public static int MoonlightStage => DradeRa.Persistence.SyncedPlayerPrefs.GetInt(DradeRaSave.Key("DradeRa.MoonlightRecovery.Stage"), 0);
        public static bool MoonlightFed => MoonlightStage >= 2 || DradeRa.Persistence.SyncedPlayerPrefs.GetInt(DradeRaSave.Key("DradeRa.MoonlightRecovery.RecoveryFed"), 0) == 1;

        public void ConfigureRecovery(string id, string displayName, string savePrefix, MoonlightLife life)
        {
            // Turns this cat into the reconfigured one: it leaves the default slot if it held it
            // and takes the Moonlight slot. It should run before Start, which uses the name and
            // mission id for the home anchor.
            missionId = id; catName = displayName; progressPrefix = savePrefix; islandLife = life; if (instance == this) instance = null; moonlightInstance = this;
        }

        /// <summary>
        /// Static queries for the default cabin cat's saved progress, usable with no instance in
        /// the scene.
        /// </summary>
        public static int SavedStage => DradeRa.Persistence.SyncedPlayerPrefs.GetInt(DradeRaSave.Key("DradeRa.CabinCat.Stage"), 0);
        public static bool IsHome => SavedStage == 3;
        public static bool RecoveryFed => SavedStage >= 2 || DradeRa.Persistence.SyncedPlayerPrefs.GetInt(DradeRaSave.Key(RecoveryFedKey), 0) == 1;
        public const string RecoveryFedKey = "DradeRa.CabinCat.RecoveryFed";
        public Transform Cat => cat;
        public bool IsCarriedByPlayer => Stage == 2;
        public Vector3 HavenPosition => havenPosition;
        /// <summary>
        /// True only when the default cat exists and its dragonette reports following the player.
        /// </summary>
        public static bool FernAccompanies => instance && instance.fern && instance.fern.IsFollowingPlayer;
        /// <summary>
        /// True between accepting the mission and its completion.
        /// </summary>
        bool Accepted => MissionTimelineController.IsAccepted(missionId) && !MissionTimelineController.IsComplete(missionId);

        public void Configure(Transform model, Animation clips, Vector3 home, Vector3[] patrol)
        {
            cat = model; animationPlayer = clips; havenPosition = home; cabinWaypoints = patrol;
        }
        /// <summary>
        /// The first cat to wake claims the default slot; later ones leave it as it is.
        /// </summary>
        void Awake() { if (!instance) instance = this; }
        void Start()
        {
            // Needs a model, animations and at least two patrol points, otherwise the component
            // disables itself for good.
            if (!cat || !animationPlayer || cabinWaypoints == null || cabinWaypoints.Length < 2) { Debug.LogError("Cabin cat is missing its authored visual or patrol", this); enabled = false; return; }
            CharacterCollisionPolicy.RegisterBody(cat.GetComponent<CapsuleCollider>(), this);
            if (!ResolveHavenHome()) { enabled = false; return; }
            // An empty object at Haven serves as the compass target once the cat is carried; the
            // Moonlight cat's anchor goes on its parent, the default cat's on this object.
            GameObject anchor = new(catName + "'s Haven home"); anchor.transform.SetParent(IsMoonlight ? transform.parent : transform, false); anchor.transform.position = havenPosition; homeTarget = anchor.transform;
            if (Home) cat.position = havenPosition;
            // An island mood system stays off once the recovery has started.
            if (islandLife && Stage > 0) islandLife.enabled = false;
            groundShadow = cat.GetComponent<DragonGroundShadow>();
            if (groundShadow) shadowAlpha = groundShadow.alpha;
            eyeExpression = cat.GetComponent<DragonetteEyeAnimator>();
            // The first Resolve finds the player and the dragonette at once instead of waiting for
            // the retry timer.
            destination = cat.position; Play("Watch"); Resolve(); InitializeVoice();
            if (Home) InitializeHomeLife();
        }
        /// <summary>
        /// Frees both static slots held by this cat so the static queries stop using a destroyed
        /// object.
        /// </summary>
        void OnDestroy()
        {
            ClearMealVisual(); SaveHunger();
            if (instance == this) instance = null;
            if (moonlightInstance == this) moonlightInstance = null;
        }
        void Resolve()
        {
            if (!player) player = GameObject.FindGameObjectWithTag("Player")?.transform;
            // Takes the first DragonetteRecoveryController whose RecoveryOrder is 6, or null when
            // none exists.
            if (!fern) fern = Object.FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None).FirstOrDefault(g => g.RecoveryOrder == 6);
            resolveAt = Time.time + 2f;
        }

        /// <summary>
        /// Order per frame: meal visual and voices first, then the stage behaviour, then mission
        /// completion and the context action.
        /// </summary>
        void Update()
        {
            // A shared outing owns the cat, so none of the usual behaviour runs.
            if (outingOwner) return;
            if (!player && Time.time >= resolveAt) Resolve();
            UpdateMealVisual();
            UpdateVoiceNeeds();
            if (IsMoonlight && Stage == 0)
            {
                if (player && Accepted && FernKeeperArc.IsFernYoung)
                {
                    float distance = Vector3.Distance(player.position, cat.position);
                    // Still means moving no more than 0.5 m/s across the ground plus 1 mm per
                    // frame; at 0.02 s per frame that is 0.011 m.
                    bool still = Vector3.ProjectOnPlane(player.position - lastPlayerPosition, Vector3.up).magnitude <= Time.deltaTime * .5f + .001f;
                    // Any frame outside 6 to 10 m, or with movement, resets the wait to zero, so
                    // the 8 s must be continuous.
                    patientSeconds = distance is >= 6f and <= 10f && still ? patientSeconds + Time.deltaTime : 0f;
                    lastPlayerPosition = player.position;
                    // Before it is greeted the Moonlight cat neither roams nor runs the later
                    // stages; only this wait and the interaction work.
                    if (DradeRaControls.ContextActionPressed && !MissionTimelineController.BlocksContextInput && DradeRaplayHud.TryClaimContextAction(this)) TryInteract();
                }
                return;
            }
            if (eyeExpression)
                eyeExpression.SetPreviewSleeping(Stage == 1 && Fed ? (bool?)null : Time.time < readyAt ? Time.time < readyAt - 1.4f : (bool?)null);
            // Hides the ground shadow while the cat rides on the player and restores the original
            // alpha afterwards.
            if (groundShadow) groundShadow.alpha = Stage == 2 ? 0f : shadowAlpha;
            if (!player || !fern) { if (Time.time >= resolveAt) Resolve(); }
            // A carried cat holds the Watch pose here; LateUpdate sets its position.
            if (Stage == 2 && player) Play("Watch");
            else if (Home) UpdateHomeLife();
            else Roam();
            // Repeats every frame at home until the controller reports the mission complete, which
            // makes Accepted false.
            if (Home && Accepted && !MissionTimelineController.IsModalOpen)
                MissionTimelineController.NotifyMissionCompleted(missionId);
            if ((Accepted || Home) && DradeRaControls.ContextActionPressed
                && !MissionTimelineController.BlocksContextInput && DradeRaplayHud.TryClaimContextAction(this))
                TryInteract();
        }
        /// <summary>
        /// Runs after animation, so the bone positions read here already match this frame's pose.
        /// </summary>
        void LateUpdate()
        {
            if (Stage != 2 || !player || !cat) return;
            // The seat is found again only when there is no anchor or it has gone inactive, for
            // example after the player's rig changes.
            if (!carryAnchor || !carryAnchor.gameObject.activeInHierarchy)
            {
                Transform[] rigBones = player.GetComponentsInChildren<SkinnedMeshRenderer>()
                    .Where(s => s.enabled && !s.forceRenderingOff).SelectMany(s => s.bones)
                    .Where(b => b).Distinct().ToArray();
                // Bone names tried in priority order, matched without regard to case among bones
                // of enabled, visible skinned renderers.
                string[] backBones = { "chest", "Spine_02", "Spine02", "Spine", "Neck_01" };
                for (int candidate = 0; candidate < backBones.Length; candidate++)
                {
                    string wanted = backBones[candidate];
                    carryAnchor = rigBones.FirstOrDefault(b => b.name.Equals(wanted, System.StringComparison.OrdinalIgnoreCase) && b.gameObject.activeInHierarchy);
                    if (carryAnchor) break;
                }
                if (carryAnchor)
                {
                    // Starts the seat 0.42 m behind the anchor bone, then raises it to the torso
                    // surface found below.
                    Vector3 seat = carryAnchor.position - player.forward * .42f;
                    float seatHeight = float.NegativeInfinity;
                    var torsoMesh = new Mesh();
                    foreach (SkinnedMeshRenderer renderer in player.GetComponentsInChildren<SkinnedMeshRenderer>())
                    {
                        if (!renderer.enabled || !renderer.sharedMesh) continue;
                        Transform[] bonesForSkin = renderer.bones;
                        // A vertex counts toward the torso through bones named chest or hips, or
                        // any bone whose name starts with spine.
                        bool Torso(int index) => index >= 0 && index < bonesForSkin.Length && bonesForSkin[index]
                            && (bonesForSkin[index].name.Equals("chest", System.StringComparison.OrdinalIgnoreCase)
                                || bonesForSkin[index].name.StartsWith("spine", System.StringComparison.OrdinalIgnoreCase)
                                || bonesForSkin[index].name.Equals("hips", System.StringComparison.OrdinalIgnoreCase));
                        BoneWeight[] weights = renderer.sharedMesh.boneWeights;
                        // Skips meshes without one bone weight per vertex, since weights are
                        // matched to baked vertices by index.
                        if (weights.Length != renderer.sharedMesh.vertexCount) continue;
                        renderer.BakeMesh(torsoMesh, false);
                        Vector3[] vertices = torsoMesh.vertices;
                        for (int vertex = 0; vertex < vertices.Length; vertex++)
                        {
                            BoneWeight weight = weights[vertex];
                            float torsoWeight = (Torso(weight.boneIndex0) ? weight.weight0 : 0f)
                                + (Torso(weight.boneIndex1) ? weight.weight1 : 0f)
                                + (Torso(weight.boneIndex2) ? weight.weight2 : 0f)
                                + (Torso(weight.boneIndex3) ? weight.weight3 : 0f);
                            // Only vertices weighted at least half to torso bones are treated as
                            // back surface.
                            if (torsoWeight < .5f) continue;
                            Vector3 world = renderer.transform.TransformPoint(vertices[vertex]);
                            // Keeps vertices within 0.16 m of the seat across the player's up
                            // axis.
                            if (Vector3.ProjectOnPlane(world - seat, player.up).sqrMagnitude > .16f * .16f) continue;
                            // Drops vertices within 7 cm of the midline, so the height comes from
                            // both sides of the back rather than the ridge.
                            if (Mathf.Abs(Vector3.Dot(world - seat, player.right)) < .07f) continue;
                            seatHeight = Mathf.Max(seatHeight, Vector3.Dot(world, player.up));
                        }
                    }
                    Object.Destroy(torsoMesh);
                    // Without any matching vertex, the seat sits 0.25 m above the anchor bone.
                    if (!float.IsFinite(seatHeight)) { Debug.LogWarning(catName + " could not fit to the active dragon torso; using the fallback back mount.", this); seatHeight = Vector3.Dot(carryAnchor.position, player.up) + .25f; }
                    // Moves the seat along the player's up axis so it sits BackClearance above the
                    // highest back vertex found.
                    seat += player.up * (seatHeight + BackClearance - Vector3.Dot(seat, player.up));
                    // Stored relative to the bone, so later frames only transform the offset back
                    // into world space.
                    carryBoneOffset = carryAnchor.InverseTransformPoint(seat);
                    carryBoneRotation = Quaternion.Inverse(carryAnchor.rotation) * player.rotation;
                }
            }
            // If no back bone exists, the cat rides at a fixed point 1.2 m up and 0.15 m back in
            // the player's space.
            cat.position = carryAnchor ? carryAnchor.TransformPoint(carryBoneOffset) : player.TransformPoint(CarryOffset);
            cat.rotation = carryAnchor ? carryAnchor.rotation * carryBoneRotation : player.rotation;
        }
        /// <summary>
        /// Runs before the cat is home and while it is not carried; a readyAt wait first turns it
        /// to face the player.
        /// </summary>
        void Roam()
        {
            if (Time.time < readyAt)
            {
                Play(Stage == 1 && Fed ? "Sniff" : "Watch");
                if (player)
                {
                    Vector3 face = player.position - cat.position; face.y = 0f;
                    // The Slerp rate of 3 per second eases the turn; offsets under 0.1 m are
                    // ignored.
                    if (face.sqrMagnitude > BackClearance) cat.rotation = Quaternion.Slerp(cat.rotation, Quaternion.LookRotation(face), Time.deltaTime * 3f);
                }
                return;
            }
            if (Time.time >= nextBehaviour)
            {
                // Integers 0 to 4: 0 or 1 walks (40%), 2 sniffs, 3 grooms, 4 watches (20% each).
                int next = Random.Range(0, 5);
                // Waypoints cycle in order and are in this object's local space; at home the
                // target is instead a point on a 2 m circle around Haven at 2.1 rad per waypoint.
                if (next < 2) { waypoint = (waypoint + 1) % cabinWaypoints.Length; destination = Home ? havenPosition + new Vector3(Mathf.Sin(waypoint * 2.1f) * 2f, 0f, Mathf.Cos(waypoint * 2.1f) * 2f) : transform.TransformPoint(cabinWaypoints[waypoint]); nextBehaviour = Time.time + Random.Range(7, 12); Play("Walk"); }
                else { destination = cat.position; nextBehaviour = Time.time + Random.Range(4, 8); Play(next < 3 ? "Sniff" : next < 4 ? "Groom" : "Watch"); }
            }
            if (pose != "Walk") return;
            Vector3 direction = destination - cat.position; direction.y = 0f;
            // Arriving within 0.2 m ends the walk and lets a new choice come within 2 s.
            if (direction.magnitude < .2f) { Play("Watch"); nextBehaviour = Mathf.Min(nextBehaviour, Time.time + 2f); return; }

            // Walks at 0.75 m/s, cut short so it never passes the destination.
            Vector3 movement = direction.normalized * Mathf.Min(direction.magnitude, .75f * Time.deltaTime);
            Vector3 safe = CharacterCollisionPolicy.ResolveStep(cat, cat.position, cat.position + movement);
            Vector3 achievedStep = Vector3.ProjectOnPlane(safe - cat.position, Vector3.up);
            // When collision resolution allows no motion the cat watches and tries again in 2 s.
            if (achievedStep.sqrMagnitude < 1e-6f) { Play("Watch"); nextBehaviour = Time.time + 2f; return; }
            RaycastHit wallHit;
            // A 0.16 m sphere at 0.35 m height that hits something within the step plus 0.15 m
            // ends the walk with a sniff.
            if (Physics.SphereCast(cat.position + Vector3.up * .35f, .16f, direction.normalized, out wallHit, movement.magnitude + .15f, ~0, QueryTriggerInteraction.Ignore))
            { Play("Sniff"); nextBehaviour = Time.time + 2f; return; }
            // The roaming ground may be any collider except the cat's own, checked 1.2 m above and 1.2 m below the
            // step. It needs slope normal.y above 0.75 and a height above 10.8 m.
            RaycastHit hit = Physics.RaycastAll(safe + Vector3.up * 1.2f, Vector3.down, 2.4f, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => !h.collider.transform.IsChildOf(cat)).OrderBy(h => h.distance).FirstOrDefault();
            if (hit.collider && hit.normal.y > .75f && hit.point.y > 10.8f)
            { cat.position = new Vector3(safe.x, hit.point.y + .005f, safe.z); cat.rotation = Quaternion.RotateTowards(cat.rotation, Quaternion.LookRotation(direction), 150f * Time.deltaTime); return; }
            // No suitable ground under the step, so the cat stays where it is and rests for 2 s.
            Play("Watch"); nextBehaviour = Time.time + 2f;
        }

        public void Play(string state)
        {
            // Repeated calls with the current pose are ignored, so the 0.25 s crossfade is not
            // restarted each frame.
            if (pose == state) return;
            pose = state; animationPlayer.CrossFade(state, .25f);
        }

        /// <summary>
        /// Marks progress and saves after writing, so a stage change is written out at once.
        /// </summary>
        void SaveStage(int stage)
        {
            DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.Key(progressPrefix + ".Stage"), stage);
            DradeRaSave.MarkProgress();
            DradeRa.Persistence.SyncedPlayerPrefs.Save();
        }

        /// <summary>
        /// Home cats only take feeding; otherwise each call tries one step forward from the current
        /// saved stage.
        /// </summary>
        public bool TryInteract()
        {
            if (Home) return TryFeedAtHome();
            // Before the carry stage the dragonette must be Young; all stages also wait out
            // readyAt.
            if (!Accepted || !player || ((!FernKeeperArc.IsFernYoung && Stage < 2) || Time.time < readyAt)) return false;
            int currentStage = Stage;
            // Before carrying, the player must be within 4 m, or within 10 m for the first
            // Moonlight greeting.
            if (currentStage < 2 && Vector3.Distance(player.position, cat.position) > (IsMoonlight && currentStage == 0 ? 10 : 4)) return false;
            // The Moonlight greeting also needs 8 s of the player waiting still at a distance.
            if (IsMoonlight && currentStage == 0 && patientSeconds < 8f) return false;
            if (currentStage == 0)
            {
                if (islandLife) { islandLife.SetRecoveryComfort(); islandLife.enabled = false; }
                // Greeting saves stage 1 and gives a 3 s settling wait.
                SaveStage(1); TryVoice(CatVoiceNeed.Greeting); readyAt = Time.time + 3f; Play("Watch"); return true;
            }
            if (currentStage == 1)
            {
                if (!Fed)
                {
                    // The stage 1 meal must be a real fish, otherwise the cat voices distress and
                    // the stage does not move.
                    if (!TryServeVisibleFish(4f))
                    { TryVoice(CatVoiceNeed.Distress); return false; }
                    DradeRa.Persistence.SyncedPlayerPrefs.SetInt(DradeRaSave.Key(progressPrefix + ".RecoveryFed"), 1);
                    DradeRaSave.MarkProgress(); DradeRa.Persistence.SyncedPlayerPrefs.Save();
                    RequestMealVoice(); readyAt = Time.time + 4f; Play("Sniff"); return true;
                }
                // Once fed, the next interaction picks the cat up by saving stage 2.
                SaveStage(2); return true;
            }
            // A carried cat is set down only within 7 m of Haven; it goes to stage 3 and starts
            // its home life there.
            if (currentStage == 2 && Vector3.Distance(player.position, havenPosition) < 7f)
            {
                SaveStage(3); InitializeHomeLife(); cat.position = havenPosition; destination = havenPosition; nextBehaviour = Time.time + 5f; Play("Sniff");
                MissionTimelineController.NotifyMissionCompleted(missionId);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a prompt only when the player is close enough for the current stage, with the
        /// same distances TryInteract uses.
        /// </summary>
        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (!player || !cat) return false;
            bool carried = Stage == 2;
            // While the cat is carried, distance is measured to Haven rather than to the cat
            // itself.
            if (Vector3.Distance(player.position, carried ? havenPosition : cat.position) > (carried ? 7 : IsMoonlight && Stage == 0 ? 10 : 4)) return false;
            string title, status = "", action = ""; int priority;
            if (Home)
            {
                if (Time.time < homeEatUntil)
                    title = catName + " enjoys the fish, then washes whiskers.";
                else if (IsHungry)
                {
                    bool raw = DradeRaSave.FishInventory > 0, cooked = DradeRaSave.CookedFishInventory > 0;
                    title = raw ? "Meow! " + catName + " would like one raw fish."
                        : cooked ? "Meow! " + catName + " would like one cooked fish."
                        : "Meow! Bring " + catName + " a fish when you can.";
                    if (raw || cooked) { status = "Feed " + catName; action = DradeRaControls.ContextActionLabel; }
                }
                else title = homeFollowTarget == player ? catName + " is keeping Midnight company." : homeFollowTarget ? catName + " is keeping Fern company." : catName + " is enjoying life at Haven.";
            }
            else if (!Accepted) title = IsMoonlight ? "A watchful cat explores Pinewatch. Fern hopes to offer him a home." : "A curious cat has made the cabin its home. Fern hopes to offer her a home.";
            else if ((!FernKeeperArc.IsFernYoung && Stage < 2)) title = "Help Fern grow into a Young keeper before this recovery.";
            else if (IsMoonlight && Stage == 0 && patientSeconds < 8f) title = "Wait quietly 6–10m away. Give Moonlight space to approach.";
            else if (Time.time < readyAt) title = Stage == 1 && Fed ? catName + " enjoys the fish. Wait before picking up your passenger." : "Give " + catName + " a moment to sniff and get comfortable.";
            else if (Stage == 1 && !Fed)
            {
                title = "Offer " + catName + " one raw or cooked fish to help your new friend feel safe travelling with you.";
                if (DradeRaSave.FishInventory > 0 || DradeRaSave.CookedFishInventory > 0) { status = "Feed " + catName; action = DradeRaControls.ContextActionLabel; }
                else title = "Bring one raw or cooked fish for " + catName + " before the journey home.";
            }
            else { status = Stage == 0 ? "Greet " + catName : Stage == 1 ? "Carry " + catName + " safely" : "Welcome " + catName + " home"; title = carried ? "A safe arrival at the home Fern has prepared." : "Approach gently. " + catName + " is curious about you."; action = DradeRaControls.ContextActionLabel; }
            // Accepted recoveries rank highest, then hungry home cats, then idle ones.
            priority = Accepted ? 132 : Home && IsHungry ? 112 : 94;
            prompt = new GameplayHudPrompt(catName ?? "", title, action, status, priority, new Color(.95f, .72f, .35f));
            return true;
        }

        public static bool TryGetCompassTarget(out Transform target, out string label) => TryGetCompassTarget(MissionId, out target, out label);
        /// <summary>
        /// The default mission id selects the default cat; any other id selects the Moonlight cat.
        /// </summary>
        public static bool TryGetCompassTarget(string id, out Transform target, out string label)
        {
            target = null; label = "";
            CabinCat catInstance = id == MissionId ? instance : moonlightInstance;
            if (!catInstance) return false;
            // Before the carry stage the compass points at the cat; from then on it points at the
            // Haven anchor.
            if (catInstance.Stage < 2)
            {
                target = catInstance.cat;
                label = catInstance.IsMoonlight ? "MOONLIGHT · PINEWATCH CAMP" : "SUNNY · BIRCHREST CABIN";
            }
            else
            {
                target = catInstance.homeTarget;
                label = "BRING " + catInstance.catName.ToUpperInvariant() + " HOME";
            }
            // Unity's implicit bool test returns false when the target is missing or destroyed.
            return target;
        }

        /// <summary>
        /// Fallback seat in the player's local space, used only when no back bone is found.
        /// </summary>
        static readonly Vector3 CarryOffset = new(0f, 1.2f, -.15f);
        /// <summary>
        /// Also used as a squared-distance floor: 0.01 means a turn is only made for offsets longer
        /// than 0.1 m.
        /// </summary>
        const float BackClearance = .01f;
    }
}
