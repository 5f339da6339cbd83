/*
 * Turns a dragonette's feeding progress, which is read live from DradeRaSave and never cached
 * here, into feed actions, stage visuals and an on-screen prompt. Update watches the context
 * action and calls TryFeed, which checks residency and distance, asks DragonetteFeedingCoordinator
 * for the claim, then either serves a fishing meal or advances the saved feed counts and
 * re-applies the stage. ApplyStage hands off to DragonetteLifeStageVisuals when that component
 * exists, and otherwise toggles the newborn renderers and animators and the three stage objects
 * itself. LateUpdate then shifts the active stage visual vertically so its paws, or its renderer
 * bounds, sit on the ground point that FollowMyLeader reports. TryGetHudPrompt builds the prompt,
 * and OnGUI draws it only while DradeRaplayHud is inactive.
 */
using System;
using System.Linq;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    [RequireComponent(typeof(DragonetteRecoveryController))]
    public sealed class DragonetteGrowthController : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Used in every celebration, prompt and log message; Configure replaces a blank value with
        /// "Gale".
        /// </summary>
        [SerializeField] private string growthName = "Gale";
        /// <summary>
        /// Horizontal (XZ) reach for feeding. Prompts appear within feedingDistance + 0.8, so with
        /// 3.2 a prompt shows from 4.0 away while feeding itself needs 3.2.
        /// </summary>
        [SerializeField, Min(1f)] private float feedingDistance = 3.2f;
        [SerializeField] private GameObject hatchlingVisual;
        [SerializeField] private GameObject youngVisual;
        [SerializeField] private GameObject adolescentVisual;
        /// <summary>
        /// The newborn renderers and animators are disabled while IsHatchling is true and enabled
        /// otherwise, but only when no DragonetteLifeStageVisuals is present.
        /// </summary>
        [SerializeField] private Renderer[] newbornRenderers = Array.Empty<Renderer>();
        [SerializeField] private Animator[] newbornAnimators = Array.Empty<Animator>();
        /// <summary>
        /// Height above the ground point at which the lowest paw or bounds point is placed.
        /// </summary>
        [SerializeField, Min(0f)] private float stageFootClearance = 0.015f;
        private DragonetteRecoveryController recovery;
        private FollowMyLeader follower;
        private Transform player;
        private GUIStyle promptStyle;
        /// <summary>
        /// A Time.time deadline. Until it passes, TryGetHudPrompt shows celebrationMessage ahead of
        /// every other prompt.
        /// </summary>
        private float celebrationUntil;
        private string celebrationMessage;

        public int FeedCount => DradeRaSave.GaleFeedCount;
        public int HatchlingFeedCount => DradeRaSave.GaleHatchlingFeedCount;
        public int NestMaterialCount => DradeRaSave.GaleNestMaterialCount;
        public bool IsHatchling => DradeRaSave.IsGaleHatchling;
        public bool IsYoung => DradeRaSave.IsGaleYoung;
        public bool IsAdolescent => DradeRaSave.IsGaleJuvenile;
        public GameObject HatchlingVisual => hatchlingVisual;
        public GameObject YoungVisual => youngVisual;
        public GameObject AdolescentVisual => adolescentVisual;

        public void Configure(string newGrowthName, GameObject newHatchlingVisual, Renderer[] originalRenderers,
            Animator[] originalAnimators)
        {
            // Null arrays become empty arrays so that ApplyStage can loop over them without null
            // checks, and the new visuals take effect at once.
            growthName = string.IsNullOrWhiteSpace(newGrowthName) ? "Gale" : newGrowthName;
            hatchlingVisual = newHatchlingVisual;
            newbornRenderers = originalRenderers ?? Array.Empty<Renderer>();
            newbornAnimators = originalAnimators ?? Array.Empty<Animator>();
            ApplyStage();
        }

        public void ConfigureYoungVisual(GameObject newYoungVisual)
        {
            youngVisual = newYoungVisual;
            ApplyStage();
        }

        public void ConfigureAdolescentVisual(GameObject newAdolescentVisual)
        {
            adolescentVisual = newAdolescentVisual;
            ApplyStage();
        }

        private void Awake()
        {
            // FindPlayer can leave player null when no Player-tagged object exists yet, so Update
            // retries it.
            recovery = GetComponent<DragonetteRecoveryController>();
            follower = GetComponent<FollowMyLeader>();
            FindPlayer();
            ApplyStage();
        }

        /// <summary>
        /// Runs after Update and after animation has been evaluated, so the mesh baked below
        /// reflects this frame's pose. Only the active visual's transform is moved, never this
        /// object.
        /// </summary>
        private void LateUpdate()
        {
            if (follower == null) follower = GetComponent<FollowMyLeader>();
            // Grounding is skipped while sharing flight or swimming, or when no ground point is
            // found.
            if (follower == null ||follower.IsSharingFlight ||follower.IsSharingSwimming ||
                !follower.TryGetGroundPoint(out Vector3 groundedPosition))
                return;

            GameObject activeVisual = GetActiveStageVisual();
            if (activeVisual == null ||!TryGetLowestGroundContactY(activeVisual, out float lowestContactY))
                return;

            // Example: a ground point at y 1.0 with clearance 0.015 and the lowest paw at 0.9
            // gives a correction of 0.115, so the visual is raised by that amount. Differences of
            // 0.002 or less are left alone.
            float correction = groundedPosition.y + stageFootClearance - lowestContactY;
            if (Mathf.Abs(correction) <= 0.002f) return;
            Vector3 adjustedPosition = activeVisual.transform.position;
            adjustedPosition.y += correction;
            activeVisual.transform.position = adjustedPosition;
        }

        /// <summary>
        /// Matched by exact Transform name. Names that aren't found are simply dropped.
        /// </summary>
        private static readonly string[] GroundContactBoneNames =
        {
            "frontleg2", "R_frontleg2", "backleg2", "R_backleg2"
        };

        /// <summary>
        /// Prefers the lowest point of the vertices weighted to the paws. If no contact bones are
        /// found or no vertex qualifies, it falls back to the bottom of the combined renderer
        /// bounds.
        /// </summary>
        internal static bool TryGetLowestGroundContactY(GameObject stage, out float lowestContactY)
        {
            if (TryGetContactBones(stage, out Transform[] pawBones) &&
                TryCalculateWeightedPawSoleY(stage, pawBones, out lowestContactY))
                return true;
            return TryGetRendererFloorY(stage, out lowestContactY);
        }

        /// <summary>
        /// For each name in GroundContactBoneNames, in order, takes the first active Transform
        /// under the stage (the stage itself included) with that name. Returns false when none
        /// match.
        /// </summary>
        private static bool TryGetContactBones(GameObject stage, out Transform[] contacts)
        {
            contacts = Array.Empty<Transform>();
            if (stage == null) return false;
            var contactsFound = stage.GetComponentsInChildren<Transform>(false);
            contacts = GroundContactBoneNames.Select(contactName =>
                    contactsFound.FirstOrDefault(item => item.name == contactName))
                .Where(item => item != null).ToArray();
            return contacts.Length > 0;
        }

        /// <summary>
        /// For every active skinned mesh renderer, collects the indices of bones that are a contact
        /// bone or a contact bone's parent. It then bakes the current pose and keeps the minimum
        /// world Y over the vertices with enough paw weight.
        /// </summary>
        private static bool TryCalculateWeightedPawSoleY(GameObject stage, Transform[] contacts,
            out float lowestPawY)
        {
            lowestPawY = float.PositiveInfinity;
            bool sampled = false;
            foreach (SkinnedMeshRenderer skinned in stage.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (skinned.sharedMesh == null) continue;
                int[] pawBoneIndices = skinned.bones.Select((bone, index) => new { bone, index })
                    .Where(item => item.bone != null && contacts.Any(contact =>
                        item.bone == contact || item.bone == contact.parent))
                    .Select(item => item.index).ToArray();
                BoneWeight[] weights = skinned.sharedMesh.boneWeights;
                // Renderers with no paw bones, or whose bone weight count differs from the vertex
                // count, are skipped, because weights[i] has to line up with the baked vertex i.
                if (pawBoneIndices.Length == 0 || weights.Length != skinned.sharedMesh.vertexCount) continue;

                Mesh sample = new Mesh { name = "Gale Paw Grounding Sample" };
                // The baked vertices are relative to the renderer's transform, which is why
                // TransformPoint is applied. A fresh mesh is made for each renderer and destroyed
                // after sampling.
                skinned.BakeMesh(sample);
                Vector3[] vertices = sample.vertices;
                for (int i = 0; i < vertices.Length; i++)
                {
                    if (!HasPawInfluence(weights[i], pawBoneIndices)) continue;
                    Vector3 world = skinned.transform.TransformPoint(vertices[i]);
                    lowestPawY = Mathf.Min(lowestPawY, world.y);
                    sampled = true;
                }

                UnityEngine.Object.Destroy(sample);
            }

            // False when no vertex qualified, and then lowestPawY stays at positive infinity.
            return sampled;
        }

        /// <summary>
        /// A vertex counts when any of its four influences is a paw bone with a weight of at least
        /// 0.18. Example: a paw bone at 0.15 with another bone at 0.85 fails, while a paw bone at
        /// 0.2 passes.
        /// </summary>
        private static bool HasPawInfluence(BoneWeight weight, int[] pawBoneIndices)
        {
            return (pawBoneIndices.Contains(weight.boneIndex0) && weight.weight0 >= 0.18f) ||
                   (pawBoneIndices.Contains(weight.boneIndex1) && weight.weight1 >= 0.18f) ||
                   (pawBoneIndices.Contains(weight.boneIndex2) && weight.weight2 >= 0.18f) ||
                   (pawBoneIndices.Contains(weight.boneIndex3) && weight.weight3 >= 0.18f);
        }

        /// <summary>
        /// Unites the world bounds of all active renderers and uses their minimum Y, so any part
        /// that hangs below the paws sets the floor.
        /// </summary>
        private static bool TryGetRendererFloorY(GameObject stage, out float lowestContactY)
        {
            lowestContactY = float.PositiveInfinity;
            if (stage == null) return false;
            Renderer[] renderers = stage.GetComponentsInChildren<Renderer>(false);
            if (renderers.Length == 0) return false;
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
            lowestContactY = bounds.min.y;
            return true;
        }

        /// <summary>
        /// DragonetteLifeStageVisuals.ActiveVisual wins when it is set. Otherwise the first of the
        /// adolescent, young and hatchling visuals that is active in the hierarchy is used, checked
        /// in that order.
        /// </summary>
        private GameObject GetActiveStageVisual()
        {
            DragonetteLifeStageVisuals stageController = GetComponent<DragonetteLifeStageVisuals>();
            if (stageController != null && stageController.ActiveVisual != null)
                return stageController.ActiveVisual;
            if (adolescentVisual != null && adolescentVisual.activeInHierarchy) return adolescentVisual;
            if (youngVisual != null && youngVisual.activeInHierarchy) return youngVisual;
            if (hatchlingVisual != null && hatchlingVisual.activeInHierarchy) return hatchlingVisual;
            return null;
        }

        private void Update()
        {
            if (player == null) FindPlayer();
            // TryFeed does all of the eligibility checking, so a press while out of range just
            // returns false.
            if (DradeRaControls.ContextActionPressed) TryFeed();
            // Re-applies the stage whenever the saved stage is young or adolescent but that
            // stage's visual is not active itself.
            if (IsYoung && !IsAdolescent && youngVisual != null && !youngVisual.activeSelf) ApplyStage();
            if (IsAdolescent && adolescentVisual != null && !adolescentVisual.activeSelf) ApplyStage();
        }

        public bool TryFeed()
        {
            // Eligibility is checked before the coordinator claim is requested. The fishing-meal
            // branch below takes priority over growth feeding and serves guest 0.
            if (!CanFeedNow() || !DragonetteFeedingCoordinator.TryClaimFeed(transform)) return false;
            if (IsWaitingForFishingMeal() && DradeRaSave.TryServeGaleFishingMealGuest(0))
            {
                DragonetteFeedingPresentation.TryPlay(transform, player);
                celebrationMessage = $"{growthName} shared her catch with the Haven family  •  Meal {DradeRaSave.GaleFishingMealServedCount}/5";
                celebrationUntil = Time.time + 3f;
                MissionTimelineController.NotifyGaleFishingProgress();
                Debug.Log($"STARSCALE_FISHING_MEAL guest='{growthName}' order=0 served=" +
                          $"{DradeRaSave.GaleFishingMealServedCount}/5 " +
                          $"cookedRemaining={DradeRaSave.CookedFishInventory}.", this);
                return true;
            }
            // The stage flags are captured before feeding so that a stage transition can be
            // detected once the save has changed.
            bool wasHatchling = IsHatchling;
            bool wasYoung = IsYoung;
            // A hatchling feed and a pre-hatchling feed go through separate save counters, shown
            // as /8 and /5.
            bool fed = wasHatchling
                ? DradeRaSave.TryFeedGaleHatchling()
                : DradeRaSave.TryFeedGale();
            if (!fed) return false;
            DragonetteFeedingPresentation.TryPlay(transform, player);
            ApplyStage();
            bool becameHatchling = !wasHatchling && IsHatchling;
            bool becameYoung = !wasYoung && IsYoung;
            // A stage change keeps its message up for 6 seconds and an ordinary feed for 2.5.
            // becameYoung is tested first, so it takes priority if both flags change at once.
            celebrationUntil = Time.time + (becameHatchling || becameYoung ? 6f : 2.5f);
            if (becameYoung)
            {
                celebrationMessage = $"{growthName} has grown into a young dragonette!";
                MissionTimelineController.NotifyGaleGrowthProgress();
                Debug.Log($"DRAGONETTE_GROWTH {growthName} received {HatchlingFeedCount}/8 hatchling feeds and grew into a young dragonette.", this);
            }
            else if (becameHatchling)
            {
                celebrationMessage = $"{growthName} has grown into a hatchling!";
                MissionTimelineController.NotifyMissionCompleted("gale-care");
                Debug.Log($"DRAGONETTE_GROWTH {growthName} received feed {FeedCount}/5 and grew into the Gale hatchling.", this);
            }
            else if (wasHatchling)
            {
                celebrationMessage =
                    $"{growthName} enjoyed the fish  •  Hatchling feeds {HatchlingFeedCount}/8";
                Debug.Log($"DRAGONETTE_GROWTH Fed hatchling {growthName} {HatchlingFeedCount}/8; cooked fish remaining={DradeRaSave.CookedFishInventory}.", this);
            }
            else
            {
                celebrationMessage =
                    $"{growthName} enjoyed the fish  •  {FeedCount}/5";
                Debug.Log($"DRAGONETTE_GROWTH Fed {growthName} {FeedCount}/5. Cooked fish remaining={DradeRaSave.CookedFishInventory}.", this);
            }
            // Reached on every successful growth feed, but not on the fishing-meal path, which has
            // already returned.
            recovery?.NotifyInitialFeedReceived();
            return true;
        }

        private bool CanFeedNow()
        {
            // Adds the coordinator's closest-eligible check on top of the local rules.
            return CanReceiveFeedWithoutArbitration() && DragonetteFeedingCoordinator.IsClosestEligible(transform);
        }

        /// <summary>
        /// Requires a player, a resident state, a horizontal distance within feedingDistance and a
        /// height difference of at most 2.5. Example: 3.0 horizontally and 2.0 vertically passes,
        /// while a vertical gap of 3.0 fails.
        /// </summary>
        internal bool CanReceiveFeedWithoutArbitration()
        {
            if (player == null || !IsResident() ||
                Vector2.Distance(new Vector2(transform.position.x, transform.position.z), new Vector2(player.position.x, player.position.z)) > feedingDistance ||
                Mathf.Abs(transform.position.y - player.position.y) > 2.5f)
                return false;
            bool waitingForFishingMeal = IsWaitingForFishingMeal();
            // A pending fishing meal always allows feeding. Otherwise a young dragonette never
            // feeds, a hatchling feeds only once "gale-hatchling-friends" is complete, and any
            // earlier stage always feeds.
            return waitingForFishingMeal || (!IsYoung && (!IsHatchling || MissionTimelineController.IsComplete("gale-hatchling-friends")));
        }

        /// <summary>
        /// Re-fetches the recovery controller if it is missing. Only the four Resident states
        /// count.
        /// </summary>
        private bool IsResident()
        {
            if (recovery == null) recovery = GetComponent<DragonetteRecoveryController>();
            if (recovery == null) return false;
            DragonetteRecoveryState state = recovery.State;
            return state == DragonetteRecoveryState.ResidentResting ||
                   state == DragonetteRecoveryState.ResidentRoaming ||
                   state == DragonetteRecoveryState.ResidentGreeting ||
                   state == DragonetteRecoveryState.ResidentFollowing;
        }

        /// <summary>
        /// When DragonetteLifeStageVisuals is present it owns all visuals and nothing else here
        /// runs. Otherwise, with no stage flag set, the newborn renderers are enabled and every
        /// stage object is hidden.
        /// </summary>
        private void ApplyStage()
        {
            DragonetteLifeStageVisuals lifeStage = GetComponent<DragonetteLifeStageVisuals>();
            if (lifeStage != null)
            {
                lifeStage.ApplyCurrentStage();
                return;
            }

            bool newborn = IsHatchling;
            foreach (Renderer renderer in newbornRenderers.Where(item => item != null)) renderer.enabled = !newborn;
            foreach (Animator animator in newbornAnimators.Where(item => item != null)) animator.enabled = !newborn;
            if (hatchlingVisual != null) hatchlingVisual.SetActive(newborn && !IsYoung);
            if (youngVisual != null) youngVisual.SetActive(IsYoung && !IsAdolescent);
            if (adolescentVisual != null) adolescentVisual.SetActive(IsAdolescent);
        }

        public void RefreshStageVisuals() => ApplyStage();

        private void FindPlayer()
        {
            // Takes the first object tagged "Player", or null if there is none.
            GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
            player = playerObject == null ? null : playerObject.transform;
        }

        private void OnGUI()
        {
            // The IMGUI box is drawn only while DradeRaplayHud is inactive, so the prompt is
            // never shown twice. With a key the text reads "Press key to action • detail"; without
            // one it reads "title • detail • action".
            if (DradeRaplayHud.IsActive || !TryGetHudPrompt(out GameplayHudPrompt prompt)) return;
            string text = string.IsNullOrWhiteSpace(prompt.Key)
                ? prompt.Title + "  •  " + prompt.Detail + "  •  " + prompt.Action
                : "Press " + prompt.Key + " to " + prompt.Action.ToLowerInvariant() + "  •  " + prompt.Detail;
            // The style is built lazily because it reads GUI.skin, which is only usable inside
            // OnGUI.
            EnsureStyle();
            // A 540×42 box, centred horizontally and 192 pixels above the bottom of the screen.
            GUI.Box(new Rect(Screen.width * 0.5f - 270f, Screen.height - 192f, 540f, 42f), text, promptStyle);
        }

        /// <summary>
        /// Checks in priority order: celebration (only a player is needed, not distance), pending
        /// fishing meal, pre-hatchling, hatchling, young. Range is horizontal only, with no height
        /// check, unlike feeding. Prompts without a key tell OnGUI to use the title • detail •
        /// action form.
        /// </summary>
        public bool TryGetHudPrompt(out GameplayHudPrompt prompt)
        {
            prompt = default;
            if (player == null) return false;
            float distance = Vector2.Distance(new Vector2(transform.position.x, transform.position.z),
                new Vector2(player.position.x, player.position.z));
            if (Time.time < celebrationUntil)
            {
                prompt = new GameplayHudPrompt(growthName, celebrationMessage, string.Empty,
                    IsYoung ? "Young dragonette" : "Growing together", 125,
                    new Color(1f, 0.84f, 0.45f));
                return true;
            }
            if (IsWaitingForFishingMeal() && distance <= feedingDistance + 0.8f)
            {
                // The action key is offered only when cooked fish is in stock. Otherwise a keyless
                // hint points to cooking or fishing.
                prompt = DradeRaSave.CookedFishInventory > 0
                    ? new GameplayHudPrompt(growthName,
                        $"Shared meal {DradeRaSave.GaleFishingMealServedCount}/5  •  Cooked {DradeRaSave.CookedFishInventory}",
                        DradeRaControls.ContextActionLabel, "Serve cooked fish", 126,
                        new Color(0.72f, 0.91f, 1f))
                    : new GameplayHudPrompt(growthName,
                        $"Shared meal {DradeRaSave.GaleFishingMealServedCount}/5",
                        string.Empty, DradeRaSave.FishInventory > 0
                            ? "Cook the raw fish first"
                            : "Catch and cook another fish",
                        102, new Color(0.72f, 0.91f, 1f));
                return true;
            }
            if (!IsHatchling && IsResident() && distance <= feedingDistance + 0.8f)
            {
                prompt = DradeRaSave.CookedFishInventory > 0
                    ? new GameplayHudPrompt($"{growthName}  •  Newborn",
                        $"Feeds {FeedCount}/5  •  Cooked {DradeRaSave.CookedFishInventory}",
                        DradeRaControls.ContextActionLabel,
                        "Feed cooked fish", 108, new Color(1f, 0.72f, 0.44f))
                    : (DradeRaSave.FishInventory > 0
                        ? new GameplayHudPrompt($"{growthName}  •  Newborn",
                            $"Feeds {FeedCount}/5",
                            string.Empty, "Cook the raw fish first", 84,
                            new Color(1f, 0.72f, 0.44f))
                        : new GameplayHudPrompt(growthName + " is hungry",
                            $"Feeds {FeedCount}/5",
                            string.Empty, "Catch fish while swimming", 70,
                            new Color(1f, 0.72f, 0.44f)));
                return true;
            }
            if (IsHatchling && !IsYoung && IsResident() && distance <= feedingDistance + 0.8f)
            {
                // Until the friends mission is complete no feed key is offered, which matches the
                // hatchling rule in CanReceiveFeedWithoutArbitration.
                if (!MissionTimelineController.IsComplete("gale-hatchling-friends"))
                    prompt = new GameplayHudPrompt($"{growthName}  •  Hatchling",
                        "The first friends are still lost", string.Empty,
                        "Bring Rosie and Glimmer home", 108,
                        new Color(0.72f, 0.91f, 1f));
                else
                    prompt = DradeRaSave.CookedFishInventory > 0
                        ? new GameplayHudPrompt($"{growthName}  •  Hatchling",
                            $"Feeds {HatchlingFeedCount}/8  •  Nest {NestMaterialCount}/5",
                            DradeRaControls.ContextActionLabel,
                            "Feed cooked fish", 108, new Color(0.72f, 0.91f, 1f))
                        : DradeRaSave.FishInventory > 0
                            ? new GameplayHudPrompt($"{growthName}  •  Hatchling",
                                $"Feeds {HatchlingFeedCount}/8  •  Nest {NestMaterialCount}/5",
                                string.Empty,
                                "Cook the raw fish first", 84, new Color(0.72f, 0.91f, 1f))
                            : new GameplayHudPrompt(growthName + " is hungry",
                                $"Feeds {HatchlingFeedCount}/8  •  Nest {NestMaterialCount}/5",
                                string.Empty, "Go fishing together", 70,
                                new Color(0.72f, 0.91f, 1f));
                return true;
            }
            // Informational only: it has no key and no residency check.
            if (IsYoung && distance <= feedingDistance + 0.8f)
            {
                prompt = IsAdolescent
                    ? new GameplayHudPrompt(growthName, "Adolescent dragonette  •  First Flight complete", string.Empty,
                        "Ready for the next adventure", 62, new Color(0.72f, 0.91f, 1f))
                    : new GameplayHudPrompt(growthName, "Young dragonette  •  Nest complete", string.Empty,
                        "Ready for First Flight", 62, new Color(0.72f, 0.91f, 1f));
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only when the household meal service is not handling the meal, the fishing mission
        /// is accepted but not complete, at least 3 lesson catches are recorded, activity 10 is
        /// recorded, and guest 0 has not been served. It depends only on global state, hence
        /// static.
        /// </summary>
        private static bool IsWaitingForFishingMeal()
        {
            return !HavenHouseholdMealService.IsFishingMissionMealManaged &&
                   MissionTimelineController.IsAccepted("gale-fishing-friends") &&
                   !MissionTimelineController.IsComplete("gale-fishing-friends") &&
                   DradeRaSave.GaleFishingLessonCatchCount >= 3 &&
                   DradeRaSave.HasCanonicalActivity(10) &&
                   !DradeRaSave.HasServedGaleFishingMealGuest(0);
        }

        private void EnsureStyle()
        {
            if (promptStyle != null) return;
            promptStyle = new GUIStyle(GUI.skin.box)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 16,
                fontStyle = FontStyle.Bold
            };
            promptStyle.normal.textColor = new Color(1f, 0.96f, 0.78f);
        }
    }
}
