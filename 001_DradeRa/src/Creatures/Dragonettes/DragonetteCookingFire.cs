/*
 * Lets the player cook one raw fish at a fire. Update watches for the context action in range and
 * offers the fish to a child HavenHouseholdMealService first; if that service is absent or
 * declines, TryCookOneFish takes a raw fish from DradeRaSave and starts a coroutine that spins a
 * fish model, then records the fish as cooked and raises FishCooked. A static set of enabled fires
 * lets ResolveResidentStep push resident movement outside each fire's safety circle, and
 * RouteAroundCircle yields single detour waypoints around a circle. Reach is measured to the
 * merged bounds of the fire's visible meshes. OnGUI and TryGetHudPrompt pick prompt text from
 * cooking state, a timed message and fish counts.
 */
using System.Collections;
using System.Collections.Generic;
using DradeRa.Missions;
using DradeRa.UI;
using DradeRa.Atmosphere;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    public sealed class DragonetteCookingFire : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Default fish model, used for every species except a Guppy that has its own prefab; with
        /// no prefab at all a capsule primitive is created instead.
        /// </summary>
        [SerializeField] private GameObject fishVisualPrefab;
        [SerializeField] private GameObject guppyFishVisualPrefab;
        /// <summary>
        /// Spawn pose for the cooking model; when null the fire's own transform is used.
        /// </summary>
        [SerializeField] private Transform cookingVisualAnchor;

        /// <summary>
        /// Raised once per finished cook, after the save is updated and any household completion
        /// has run, carrying the species that was cooked.
        /// </summary>
        public event System.Action<FantasyFishSpecies> FishCooked;

        public bool IsCooking => cooking;
        public float CookingSeconds => cookingSeconds;
        public bool HasFishVisual => fishVisualPrefab != null;
        public bool HasBothSpeciesVisuals => fishVisualPrefab != null && guppyFishVisualPrefab != null;
        public bool RequiresColdHearthLit => requiresColdHearthLit;
        public FantasyFishSpecies CookingSpecies => cookingSpecies;
        public Transform CookingVisualAnchor => cookingVisualAnchor;
        public float InteractionDistance => interactionDistance;
        public float ResidentSafetyRadius => residentSafetyRadius;
        /// <summary>
        /// Re-evaluates range on every read, so it reflects the current frame rather than a cached
        /// value.
        /// </summary>
        public bool IsPlayerAtFire => IsPlayerInRange();

        /// <summary>
        /// Copies both prefabs only when the source has both, so this fire never ends up with just
        /// one; a missing or destroyed source leaves it unchanged and returns false.
        /// </summary>
        public bool ConfigureSpeciesVisualsFrom(DragonetteCookingFire source)
        {
            if (!source || !source.HasBothSpeciesVisuals) return false;
            fishVisualPrefab = source.fishVisualPrefab;
            guppyFishVisualPrefab = source.guppyFishVisualPrefab;
            return true;
        }
        /// <summary>
        /// The Min attributes only clamp inspector edits; Configure applies the same floors in
        /// code.
        /// </summary>
        [SerializeField, Min(1f)] private float interactionDistance = 3f;
        [SerializeField, Min(0.5f)] private float heightTolerance = 2.5f;
        [SerializeField, Min(1f)] private float cookingSeconds = 5f;
        [SerializeField] private bool requiresColdHearthLit = true;
        /// <summary>
        /// Horizontal radius residents are kept outside while this fire is active; zero or less
        /// turns avoidance off for this fire.
        /// </summary>
        [SerializeField, Min(0f)] private float residentSafetyRadius = 3.9f;

        private Transform player;
        /// <summary>
        /// A transient status line stays on screen until Time.time passes this value, taking
        /// priority over the default prompt but not over the cooking countdown.
        /// </summary>
        private float messageUntil;
        private string message;
        private GUIStyle promptStyle;
        private bool cooking;
        private float cookingRemaining;
        private GameObject cookingVisual;
        private FantasyFishSpecies cookingSpecies;
        /// <summary>
        /// Callback for the cook in progress, cleared before it is invoked so it runs exactly once:
        /// true when cooking finishes, false when the fire is disabled mid-cook.
        /// </summary>
        private System.Action<bool> householdCompletion;
        /// <summary>
        /// Shared by every instance; membership follows OnEnable and OnDisable, so only enabled
        /// fires are steered around.
        /// </summary>
        private static readonly HashSet<DragonetteCookingFire> ActiveFires = new();
        private HavenHouseholdMealService householdMealService;

        /// <summary>
        /// Passes a null guppy prefab, so a guppy model set earlier is kept.
        /// </summary>
        public void Configure(
            float distance,
            float verticalTolerance,
            GameObject visualPrefab = null,
            float duration = 5f)
        {
            Configure(distance, verticalTolerance, visualPrefab, null, duration);
        }

        public void Configure(
            float distance,
            float verticalTolerance,
            GameObject clownfishVisualPrefab,
            GameObject guppyVisualPrefab,
            float duration = 5f)
        {
            // Same floors as the inspector: a distance of 0.4 becomes 1 and a duration of 0
            // becomes 1 second.
            interactionDistance = Mathf.Max(1f, distance);
            heightTolerance = Mathf.Max(0.5f, verticalTolerance);
            // Null arguments leave the existing prefab in place rather than clearing it.
            if (clownfishVisualPrefab != null) fishVisualPrefab = clownfishVisualPrefab;
            if (guppyVisualPrefab != null) guppyFishVisualPrefab = guppyVisualPrefab;
            cookingSeconds = Mathf.Max(1f, duration);
        }


        public void ConfigureColdHearthRequirement(bool required)
        {
            requiresColdHearthLit = required;
        }

        public void ConfigureCookingVisualAnchor(Transform anchor)
        {
            cookingVisualAnchor = anchor;
        }

        private void Update()
        {
            // The tag lookup is retried every frame until a Player-tagged object exists.
            if (player == null) FindPlayer();

            if (IsPlayerInRange() && DradeRaControls.ContextActionPressed)
            {
                var stoker = GetComponent<HavenHearthWoodStoker>();
                // When haven wood is carried and this fire has a stoker marked as an island fire,
                // the press ends here and cooks nothing.
                if (DradeRaSave.IsHavenWoodCarried && stoker != null && stoker.IsIslandFire)
                    return;
                if (householdMealService == null)
                    householdMealService = GetComponentInChildren<HavenHouseholdMealService>(true);
                // The service gets the first chance at the fish; only when it is missing or
                // TryQueuePlayerFish returns false does the fire cook directly.
                if (householdMealService == null || !householdMealService.TryQueuePlayerFish())
                    CookOneFish();
            }
        }

        private void OnEnable()
        {
            ActiveFires.Add(this);
        }

        public bool CookOneFish()
        {
            // No completion callback is passed, which is what allows a finished cook to serve a
            // welcome meal.
            return TryCookOneFish(null);
        }

        public bool TryCookOneFish(System.Action<bool> completed)
        {
            // Checked first so a press during cooking cannot take a second fish from the save.
            if (cooking) return false;
            // Each failure sets a short message (3 s for the hearth, 2.5 s for no fish) and
            // returns false without starting the coroutine.
            if (requiresColdHearthLit && !DradeRaSave.IsColdHearthLit)
            {
                message = "Light the Cold Hearth with a careful fireball first";
                messageUntil = Time.time + 3f;
                return false;
            }
            if (!DradeRaSave.TryTakeRawFishSpeciesForCooking(out cookingSpecies))
            {
                message = "Catch a raw fish in the shallow water first";
                messageUntil = Time.time + 2.5f;
                return false;
            }

            // Stored so either the coroutine's end or OnDisable can report the outcome.
            householdCompletion = completed;
            StartCoroutine(CookFishOverFire());
            return true;
        }

        /// <summary>
        /// Spans several frames: with the default 5 seconds the model turns 26 degrees per second
        /// about world up, about 130 degrees in total, before it is removed.
        /// </summary>
        private IEnumerator CookFishOverFire()
        {
            cooking = true;
            cookingRemaining = cookingSeconds;
            cookingVisual = CreateCookingVisual(cookingSpecies);

            message = "Cooking the " + GetSpeciesName(cookingSpecies) + " over the fire…";
            // The message expires when cooking is due to finish, so it never outlives the cook.
            messageUntil = Time.time + cookingSeconds;

            while (cookingRemaining > 0f)
            {
                cookingRemaining -= Time.deltaTime;
                if (cookingVisual != null)
                    cookingVisual.transform.Rotate(Vector3.up, 26f * Time.deltaTime, Space.World);
                yield return null;
            }

            if (cookingVisual != null) Destroy(cookingVisual);
            cookingVisual = null;

            DradeRaSave.CompleteCookingFishSpecies(cookingSpecies);
            // The flag is cleared and the callback detached before the callback runs, so a
            // callback that starts the next cook is not rejected as busy and its new completion is
            // not erased.
            cooking = false;
            var completion = householdCompletion;
            householdCompletion = null;

            string welcomeResidentName = string.Empty;
            // Short-circuits when a household completion exists, so only direct player cooks try
            // the welcome meal and the resident name otherwise stays empty.
            bool servedWelcome = completion == null &&
                DragonetteCareController.TryServeFreshWelcomeMealFromHearth(
                    transform,
                    out welcomeResidentName);
            // Copied before the callback runs, because a new cook started inside it overwrites
            // cookingSpecies.
            FantasyFishSpecies cookedSpecies = cookingSpecies;
            completion?.Invoke(true);

            // Counts are read after CompleteCookingFishSpecies, so they already include this fish.
            message = servedWelcome
                ? welcomeResidentName + " enjoyed the freshly cooked welcome meal!"
                : "Fish cooked!  •  Raw " + DradeRaSave.FishInventory +
                  "  •  Cooked " + DradeRaSave.CookedFishInventory;
            messageUntil = Time.time + 3f;
            Debug.Log("DRAGONETTE_COOKING Cooked species=" + cookedSpecies +
                " for " + cookingSeconds.ToString("0.#") + "s at '" + name +
                "'. Raw=" + DradeRaSave.FishInventory + "; cooked=" +
                DradeRaSave.CookedFishInventory +
                "; welcomeServed=" + servedWelcome + ".", this);
            FishCooked?.Invoke(cookedSpecies);
        }

        /// <summary>
        /// Leaves the active set unconditionally; the cleanup below runs only when interrupted
        /// mid-cook.
        /// </summary>
        private void OnDisable()
        {
            ActiveFires.Remove(this);

            if (!cooking) return;

            StopAllCoroutines();
            if (cookingVisual != null) Destroy(cookingVisual);
            cookingVisual = null;
            cooking = false;
            // The fish taken in TryCookOneFish is handed back so an interrupted cook loses
            // nothing.
            DradeRaSave.ReturnRawFishSpecies(cookingSpecies);

            var completion = householdCompletion;
            householdCompletion = null;
            completion?.Invoke(false);
        }

        /// <summary>
        /// Feeds each fire's adjusted step into the next, so one proposal can be bent by several
        /// fires. Destroyed or disabled fires, fires with no radius, and fires waiting on an unlit
        /// hearth are skipped.
        /// </summary>
        public static Vector3 ResolveResidentStep(Vector3 current, Vector3 proposed)
        {
            foreach (DragonetteCookingFire fire in ActiveFires)
            {
                if (fire == null || !fire.isActiveAndEnabled ||
                    fire.residentSafetyRadius <= 0f) continue;
                if (fire.requiresColdHearthLit && !DradeRaSave.IsColdHearthLit) continue;
                proposed = ResolveStepAroundCircle(current, proposed,
                    fire.transform.position, fire.residentSafetyRadius);
            }

            return proposed;
        }

        /// <summary>
        /// Works on the horizontal plane only and keeps the proposed height. A proposal is returned
        /// untouched when the radius is zero, the step is under 0.001 units, or both ends lie
        /// outside the circle; otherwise a step of the same length goes outward and sideways.
        /// </summary>
        public static Vector3 ResolveStepAroundCircle(
            Vector3 current, Vector3 proposed, Vector3 centre, float radius)
        {
            radius = Mathf.Max(0f, radius);
            if (radius <= 0f) return proposed;

            Vector3 requested = Vector3.ProjectOnPlane(proposed - current, Vector3.up);
            if (requested.sqrMagnitude < 0.000001f) return proposed;

            Vector3 currentFlat = Vector3.ProjectOnPlane(current - centre, Vector3.up);
            Vector3 proposedFlat = Vector3.ProjectOnPlane(proposed - centre, Vector3.up);
            if (proposedFlat.sqrMagnitude >= radius * radius &&
                currentFlat.sqrMagnitude >= radius * radius) return proposed;

            // At the exact centre there is no outward bearing, so the reverse of the requested
            // movement is used instead.
            Vector3 outward = currentFlat.sqrMagnitude > 0.0001f
                ? currentFlat.normalized
                : -requested.normalized;
            Vector3 tangent = Vector3.Cross(Vector3.up, outward);
            // The sideways direction is flipped to agree with the requested movement, so residents
            // slide around the fire in the direction they were heading.
            if (Vector3.Dot(tangent, requested) < 0f) tangent = -tangent;

            // Example: centre at origin, radius 3.9, current (3.5,0,0), proposed (3,0,0); outward
            // is (1,0,0), tangent (0,0,-1), direction about (0.57,0,-0.82), giving a step to about
            // (3.79,0,-0.41), which is farther out.
            Vector3 direction = (outward * 0.7f + tangent).normalized;
            Vector3 step = current + direction * requested.magnitude;
            Vector3 safeFlat = Vector3.ProjectOnPlane(step - centre, Vector3.up);
            // If the blend still ends nearer the centre than the start, the step becomes a
            // straight move outward.
            if (safeFlat.sqrMagnitude < currentFlat.sqrMagnitude)
                step = current + outward * requested.magnitude;

            step.y = proposed.y;
            return step;
        }

        /// <summary>
        /// The caller keeps side between calls: 0 means no side chosen yet, while 1 or -1 locks the
        /// detour direction until the path clears.
        /// </summary>
        public static Vector3 RouteAroundCircle(
            Vector3 current, Vector3 target, Vector3 centre, float radius, ref int side)
        {
            // Returns a single waypoint; the caller owns the committed route.
            Vector3 currentFlat = Vector3.ProjectOnPlane(current - centre, Vector3.up);
            Vector3 targetFlat = Vector3.ProjectOnPlane(target - centre, Vector3.up);
            // Waypoints sit 0.25 units beyond the radius, so a resident that reaches one is
            // outside the circle with a margin.
            float safety = radius + 0.25f;

            // A target inside the safety radius is pushed out to its edge.
            if (targetFlat.magnitude < safety)
            {
                // Fallback chain for the push-out direction: the target's bearing, then the
                // current bearing, then world forward when both sit on the centre.
                targetFlat = (targetFlat.sqrMagnitude > 0.001f
                    ? targetFlat.normalized
                    : currentFlat.sqrMagnitude > 0.001f
                        ? currentFlat.normalized
                        : Vector3.forward) * safety;
                target = centre + targetFlat;
                target.y = current.y;
            }
            // A resident already inside, or within 0.08 of the edge, is sent straight out to the
            // safety distance before any routing.
            if (currentFlat.magnitude < radius + 0.08f)
            {
                Vector3 exit = currentFlat.sqrMagnitude > 0.001f ? currentFlat.normalized : -targetFlat.normalized;
                return new Vector3(centre.x, current.y, centre.z) + exit * safety;
            }

            // Only change the waypoint when the straight current-to-target
            // segment would enter the flat safety cylinder. This is purely
            // geometric: no distances to other creatures feed the decision.
            Vector3 segment = targetFlat - currentFlat;
            // Parameter of the segment point nearest the centre, clamped to the segment; e.g.
            // current (-5,0,0) and target (5,0,0) give t = 0.5 and the centre itself, so a detour
            // is needed.
            float t = segment.sqrMagnitude < 0.00001f ? 0f : Mathf.Clamp01(-Vector3.Dot(currentFlat, segment) / segment.sqrMagnitude);
            Vector3 closest = currentFlat + segment * t;
            if (closest.sqrMagnitude >= (radius + 0.05f) * (radius + 0.05f))
            {
                side = 0; // a repaired segment must be able to make just one
                          // fresh lateral choice if another obstacle appears.
                return target;
            }

            if (side == 0)
            {
                // ONE lateral tangent between current realized position and
                // committed destination: the chosen side is locked.
                Vector3 cross = Vector3.Cross(Vector3.up, currentFlat);
                // Picks the side the target lies on relative to the current bearing; in the
                // example above the dot product is zero, so side becomes 1.
                side = Vector3.Dot(cross, targetFlat) >= 0f ? 1 : -1;
            }

            // Each waypoint is at safety distance from the centre, its bearing turned 20 degrees
            // from the current one toward the chosen side, so repeated calls walk the resident
            // around the circle.
            Vector3 detourDirection = Quaternion.AngleAxis(side * 20f, Vector3.up) * currentFlat.normalized * safety;
            return new Vector3(centre.x + detourDirection.x, current.y, centre.z + detourDirection.z);
        }

        /// <summary>
        /// The model is parented to the fire, which is why ClosestVisiblePoint must exclude it;
        /// otherwise its meshes would widen the interaction bounds.
        /// </summary>
        private GameObject CreateCookingVisual(FantasyFishSpecies species)
        {
            GameObject visual;
            Transform anchor = cookingVisualAnchor != null ? cookingVisualAnchor : transform;
            GameObject selectedPrefab = species == FantasyFishSpecies.Guppy &&
                                        guppyFishVisualPrefab != null
                                            ? guppyFishVisualPrefab
                                            : fishVisualPrefab;
            if (selectedPrefab != null)
            {
                visual = Instantiate(selectedPrefab, anchor.position, anchor.rotation);
            }
            else
            {
                visual = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                visual.transform.SetPositionAndRotation(
                    anchor.position, anchor.rotation);
            }

            visual.name = "Fish Cooking Over Fire";
            visual.transform.SetParent(transform, true);

            // A source fish may contain ambient swimming or collection logic;
            // the Hearth copy is purely a visual process.
            foreach (MonoBehaviour behaviour in
                visual.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Any DragonetteCookingFire inside the copy stays enabled; every other script is
                // switched off.
                if (!(behaviour is DragonetteCookingFire))
                    behaviour.enabled = false;
            }
            // Colliders are disabled too, including the one a capsule primitive comes with.
            foreach (Collider colliderComponent in
                visual.GetComponentsInChildren<Collider>(true))
                colliderComponent.enabled = false;

            NormalizeVisualSize(visual, 0.85f);
            return visual;
        }

        private static string GetSpeciesName(FantasyFishSpecies species)
        {
            return species == FantasyFishSpecies.Guppy ? "guppy" : "clownfish";
        }

        /// <summary>
        /// Scales so the longest side of the combined world bounds equals targetLength; e.g. a
        /// 2.0-unit fish with target 0.85 has its scale multiplied by 0.425. Renderer-less or
        /// near-zero-sized objects are left as they are.
        /// </summary>
        private static void NormalizeVisualSize(GameObject visual, float targetLength)
        {
            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return;

            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                bounds.Encapsulate(renderers[i].bounds);

            float current = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            if (current > 0.001f)
                visual.transform.localScale *= targetLength / current;
        }

        /// <summary>
        /// Measures from the point on the fire's visible bounds nearest the position, so a large
        /// hearth can be used from any side; with the defaults, 2.5 units across and 1 unit up
        /// counts as in range.
        /// </summary>
        public bool CanInteractFrom(Vector3 worldPosition)
        {
            Vector3 target = ClosestVisiblePoint(worldPosition);
            Vector2 horizontalOffset = new Vector2(target.x - worldPosition.x, target.z - worldPosition.z);
            bool horizontal = horizontalOffset.magnitude <= interactionDistance;
            bool vertical = Mathf.Abs(target.y - worldPosition.y) <= heightTolerance;
            return horizontal && vertical;
        }

        /// <summary>
        /// Refreshed only in FindPlayer; empty until a player is found.
        /// </summary>
        private Collider[] playerColliders = System.Array.Empty<Collider>();

        private bool IsPlayerInRange()
        {
            if (player == null) return false;
            // The player's pivot is tried first; each enabled, non-trigger collider's point
            // nearest the fire is tried next, so a large body can reach even when its origin is
            // too far.
            if (CanInteractFrom(player.position)) return true;

            Vector3 target = ClosestVisiblePoint(player.position);
            foreach (Collider candidate in playerColliders)
            {
                if (candidate == null || !candidate.enabled || candidate.isTrigger)
                    continue;
                if (CanInteractFrom(candidate.ClosestPoint(target)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilt on every call from enabled MeshRenderers under active children, leaving out
        /// light pools, the meal service and the cooking model; with none left it falls back to the
        /// fire's position.
        /// </summary>
        private Vector3 ClosestVisiblePoint(Vector3 worldPosition)
        {
            Renderer[] renderers = GetComponentsInChildren<Renderer>(false);
            bool found = false;
            Bounds merged = new Bounds(transform.position, Vector3.zero);
            foreach (Renderer candidate in renderers)
            {
                if (candidate == null || !(candidate is MeshRenderer) || !candidate.enabled) continue;
                if (candidate.GetComponentInParent<StablePracticalLightPool>() != null) continue;
                if (candidate.GetComponentInParent<HavenHouseholdMealService>() != null) continue;
                if (cookingVisual != null && candidate.transform.IsChildOf(cookingVisual.transform)) continue;
                if (!found)
                {
                    merged = candidate.bounds;
                    found = true;
                }
                else
                {
                    merged.Encapsulate(candidate.bounds);
                }
            }
            return found ? merged.ClosestPoint(worldPosition) : transform.position;
        }

        private void FindPlayer()
        {
            var playerObject = GameObject.FindGameObjectWithTag("Player");
            player = playerObject == null ? null : playerObject.transform;
            playerColliders = player == null
                ? System.Array.Empty<Collider>()
                : player.GetComponentsInChildren<Collider>(false);
        }

        private void OnGUI()
        {
            if (DradeRaplayHud.IsActive) return;

            if (player == null || !IsPlayerInRange()) return;
            EnsureStyle();

            // Priority: countdown, then timed message, then unlit hearth, then fish counts, then
            // idle text. CeilToInt means 4.2 seconds left shows as 5s.
            string text = cooking
                ? "Fish cooking over the fire… " + Mathf.CeilToInt(cookingRemaining) + "s"
                : Time.time < messageUntil
                    ? message
                    : requiresColdHearthLit && !DradeRaSave.IsColdHearthLit
                        ? "LIGHT THE FIRE FIRST  •  Aim a careful fireball at the Cold Hearth"
                    : DradeRaSave.FishInventory > 0
                        ? "Left click to cook a fish  •  Raw " + DradeRaSave.FishInventory +
                          "  •  Cooked " + DradeRaSave.CookedFishInventory
                        : "The Haven fire is ready  •  Raw fish " + DradeRaSave.FishInventory;
            // A 540 by 40 box centred horizontally, 142 pixels above the bottom edge.
            Rect rect = new Rect(Screen.width * 0.5f - 270f, Screen.height - 142f, 540f, 40f);
            GUI.Box(rect, text, promptStyle);
        }

        /// <summary>
        /// Returns false only when no player is found or it is out of range; otherwise follows the
        /// OnGUI priority, with an extra first case offering to queue another fish while cooking.
        /// </summary>
        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (player == null || !IsPlayerInRange()) return false;

            if (householdMealService == null)
                householdMealService = GetComponentInChildren<HavenHouseholdMealService>(true);
            if (householdMealService != null && cooking && householdMealService.CanQueuePlayerFish)
            {
                prompt = new GameplayHudPrompt(
                    "Haven hearth",
                    "Cooking… " + Mathf.CeilToInt(cookingRemaining) + "s  •  " +
                    householdMealService.PlayerQueuedFish + " waiting",
                    DradeRaControls.ContextActionLabel,
                    "Add another fish",
                    116,
                    new Color(1f, 0.65f, 0.28f));
                return true;
            }

            if (cooking)
            {
                prompt = new GameplayHudPrompt(
                    "Haven fire",
                    "Cooking… " + Mathf.CeilToInt(cookingRemaining) + " seconds",
                    string.Empty,
                    "Keep the fish over the flame",
                    115,
                    new Color(1f, 0.65f, 0.28f));
                return true;
            }

            if (Time.time < messageUntil)
            {
                prompt = new GameplayHudPrompt(
                    "Haven fire",
                    message,
                    string.Empty,
                    "",
                    112,
                    new Color(1f, 0.65f, 0.28f));
                return true;
            }

            if (requiresColdHearthLit && !DradeRaSave.IsColdHearthLit)
            {
                prompt = new GameplayHudPrompt(
                    "Cold Haven fire",
                    "LIGHT THE FIRE FIRST",
                    "Fire",
                    "Aim a careful fireball at the glowing hearth",
                    120,
                    new Color(1f, 0.48f, 0.18f));
            }
            else if (DradeRaSave.FishInventory > 0)
            {
                prompt = new GameplayHudPrompt(
                    "Haven fire",
                    "Raw " + DradeRaSave.FishInventory + "  •  Cooked " +
                    DradeRaSave.CookedFishInventory,
                    DradeRaControls.ContextActionLabel,
                    "Cook one fish",
                    105,
                    new Color(1f, 0.65f, 0.28f));
            }
            else
            {
                prompt = new GameplayHudPrompt(
                    "Haven fire",
                    "No raw fish",
                    string.Empty,
                    "Catch fish while swimming",
                    58,
                    new Color(1f, 0.65f, 0.28f));
            }

            return true;
        }

        /// <summary>
        /// Built on the first OnGUI call, because GUI.skin is only usable inside OnGUI.
        /// </summary>
        private void EnsureStyle()
        {
            if (promptStyle != null) return;
            promptStyle = new GUIStyle(GUI.skin.box)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 16,
                fontStyle = FontStyle.Bold
            };
            promptStyle.normal.textColor = new Color(1f, 0.76f, 0.35f);
        }
    }
}
