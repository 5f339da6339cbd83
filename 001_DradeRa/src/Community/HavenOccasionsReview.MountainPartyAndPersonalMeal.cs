/*
 * Drives and checks two scenarios inside a live scene: a walked mountain route taken by the
 * player's dragon controller with its following residents, and the personal supper's cooking
 * approach. WalkMountainParty steers the player by writing WowDragonController's private input
 * fields through reflection. It waits for a physics step between moves, while ObserveMountainParty
 * logs follower footing and throws when anyone loses ground, nears a hazard collider, is
 * relocated, or the player flies or swims. The meal helpers read HavenHouseholdMealService's
 * private fields to log geometry, assert clearances and cook assignment, and steer one resident
 * toward the cooking point while logging each routing stage. PlaceCandidateCookApproach can swap
 * in the approach transform that ProbePersonalCookApproach later reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Missions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// For each route point, walks the player toward it for at most 30 real seconds, then waits
        /// up to 90 real seconds for the party to regroup. Unless allowCompleted is true, each
        /// phase stops once the warm mountain occasion is completed, and the coroutine then ends
        /// quietly with yield break instead of failing a Require.
        /// </summary>
        IEnumerator WalkMountainParty(Vector3[] points, Transform player, WowDragonController motion,
            DragonetteRecoveryController[] friends, bool allowCompleted = false)
        {
            foreach (var target in points)
            {
                // realtimeSinceStartup ignores Time.timeScale, so this budget keeps counting while
                // the game is paused and cannot stall indefinitely.
                var until = Time.realtimeSinceStartup + 30f;
                // Distance is measured on the horizontal plane so slope height does not count: a
                // player 0.5 above and 0.6 beside the point is at 0.6, inside the 0.7 stop radius.
                while (Time.realtimeSinceStartup < until &&
                       (allowCompleted || !HavenOccasionController.Active.State.WarmMountain.Completed) &&
                       Vector3.ProjectOnPlane(player.position - target, Vector3.up).magnitude > 0.7f)
                {
                    // Observing before driving means each check sees the positions produced by the
                    // previous physics step.
                    ObserveMountainParty(player, motion, friends);
                    DriveMountainPlayer(motion, target, true);
                    yield return MountainPhysicsFrame();
                }
                // One update with zero forward input stops the player at the point instead of
                // leaving the last forward input set.
                DriveMountainPlayer(motion, target, false);
                if (!allowCompleted && HavenOccasionController.Active.State.WarmMountain.Completed) yield break;
                // The 0.75 tolerance is a little wider than the 0.7 loop threshold, allowing
                // slight drift after stopping; a loop that ended by timeout fails here.
                Require(Vector3.ProjectOnPlane(player.position - target, Vector3.up).magnitude <= 0.75f,
                    "normal player movement reaches route point " + target);
                // Same variable reused as the deadline for the regroup phase.
                until = Time.realtimeSinceStartup + 90f;
                while ((allowCompleted || !HavenOccasionController.Active.State.WarmMountain.Completed) &&
                       !HavenJourneyPartyController.Active.IsPartyRegrouped(out var missing) &&
                       Time.realtimeSinceStartup < until)
                {
                    // The controller keeps updating with no forward input, so the player holds
                    // position while followers catch up.
                    DriveMountainPlayer(motion, target, false);
                    ObserveMountainParty(player, motion, friends);
                    yield return MountainPhysicsFrame();
                }
                if (!allowCompleted && HavenOccasionController.Active.State.WarmMountain.Completed) yield break;
                // Asked again because the loop's missing variable is scoped to the loop condition;
                // unresolved supplies the names for the failure message.
                Require(HavenJourneyPartyController.Active.IsPartyRegrouped(out var unresolved),
                    "actual followers regroup at the route point: " + unresolved);
                if (!allowCompleted && HavenOccasionController.Active.State.WarmMountain.Completed) yield break;
            }
        }

        /// <summary>
        /// Waits until Time.fixedTime advances, meaning at least one fixed physics step has run, or
        /// continues at once when the time scale is zero, since no step would come. Afterwards
        /// every CloudfernPhysicsReviewDriver on this object may rethrow a recorded failure,
        /// stopping the walk at the frame it appears.
        /// </summary>
        IEnumerator MountainPhysicsFrame()
        {
            var previous = Time.fixedTime;
            // WaitUntil polls its predicate once per frame; previous is captured before the wait
            // begins.
            yield return new WaitUntil(() => Time.timeScale <= 0f || Time.fixedTime > previous);
            foreach (var driver in GetComponents<CloudfernPhysicsReviewDriver>()) driver.ThrowIfFailed();
        }

        /// <summary>
        /// Emulates player input by writing the controller's private fields, then invokes its
        /// private FixedUpdate and LateUpdate directly so the input takes effect in this call. Yaw
        /// changes only while moving and when the horizontal gap exceeds about 0.03 units
        /// (sqrMagnitude 0.001), which keeps LookRotation off a near-zero vector.
        /// </summary>
        void DriveMountainPlayer(WowDragonController motion, Vector3 target, bool move)
        {
            var direction = Vector3.ProjectOnPlane(target - motion.transform.position, Vector3.up);
            if (move && direction.sqrMagnitude > .001f)
                typeof(WowDragonController).GetField("yaw", Private)
                    .SetValue(motion, Quaternion.LookRotation(direction).eulerAngles.y);
            typeof(WowDragonController).GetField("forwardInput", Private).SetValue(motion, move ? 1f : 0f);
            typeof(WowDragonController).GetField("strafeInput", Private).SetValue(motion, 0f);
            typeof(WowDragonController).GetField("turnInput", Private).SetValue(motion, 0f);
            typeof(WowDragonController).GetField("rightMouseHeld", Private).SetValue(motion, true);
            typeof(WowDragonController).GetMethod("FixedUpdate", Private).Invoke(motion, null);
            typeof(WowDragonController).GetMethod("LateUpdate", Private).Invoke(motion, null);
        }

        /// <summary>
        /// Does nothing while the time scale is zero. Every two real seconds it logs each
        /// follower's position, targets and footing. On every call it checks the player and all
        /// followers for ground and hazards, then checks relocation and the player's movement mode.
        /// mountainWalkingSamples grows only when all checks pass.
        /// </summary>
        void ObserveMountainParty(Transform player, WowDragonController motion,
            DragonetteRecoveryController[] friends)
        {
            if (Time.timeScale <= 0f) return;
            if (Time.realtimeSinceStartup >= mountainNextWalkingTrace)
            {
                foreach (var friend in friends)
                {
                    var leader = friend.GetComponent<FollowMyLeader>();
                    var currentPosition = friend.transform.position;
                    var target = leader.CurrentJourneyTarget;
                    // Probe lies 0.15 units horizontally toward the journey target; if target and
                    // position coincide, Unity's normalized returns zero and the probe is the
                    // current position.
                    var probe = currentPosition + Vector3.ProjectOnPlane(target - currentPosition, Vector3.up).normalized * .15f;
                    bool footing = leader.TryResolveWalkingStep(currentPosition, probe, out var support);
                    if (!footing)
                    {
                        var forward = Vector3.ProjectOnPlane(target - currentPosition, Vector3.up).normalized;
                        var side = Vector3.Cross(Vector3.up, forward);
                        var collider = friend.GetComponent<CapsuleCollider>();
                        // Sample the capsule ends and toes from actual collision extents rather than the invisible vertical midline.
                        // Mesh and asset scale on either axis changes the authored contact footprint, so both axes are included.
                        var radius = Mathf.Clamp(collider.radius * Mathf.Max(friend.transform.lossyScale.x, friend.transform.lossyScale.z), .12f, .35f);
                        // Four samples: the probe, left and right of it, and ahead of it. With
                        // collider radius 0.2 and a horizontal scale of 2, radius becomes 0.4 and
                        // is clamped to 0.35. Each ray starts 2 units up and reaches 2 below;
                        // character colliders are dropped so only scenery is logged.
                        foreach (var localProbe in new[] { probe, probe + side * radius, probe - side * radius, probe + forward * radius })
                        foreach (var ray in Physics.RaycastAll(localProbe + Vector3.up * 2f, Vector3.down, 4f, ~0, QueryTriggerInteraction.Ignore)
                                     .Where(h => !CharacterCollisionPolicy.IsCharacterCollider(h.collider)))
                            Debug.Log("MOUNTAIN_FOOT_PROBE resident=" + friend.Identity.DisplayName +
                                      " probe=" + localProbe + " surface=" + ray.collider.name +
                                      " ground=" + ray.point + " slope=" + Vector3.Angle(ray.normal, Vector3.up));
                    }
                    // Written whether or not footing succeeded, so support may be the default hit
                    // when footing is false.
                    Debug.Log("MOUNTAIN_WALK_STATUS resident=" + friend.Identity.DisplayName +
                              " current=" + currentPosition + " target=" + target +
                              " desired=" + leader.DesiredJourneyTarget + " footing=" + footing +
                              " support=" + support.point + " player=" + player.position);
                }
                // Next trace is two real seconds after this one.
                mountainNextWalkingTrace = Time.realtimeSinceStartup + 2f;
            }
            // Checks the player first, then each follower. friends[0] answers the ground query for
            // every transform, so the array must not be empty. A follower at y 12 over ground at y
            // 11 has a gap of 1.0, above 0.8, and throws.
            foreach (var transform in friends.Select(f => f.transform).Prepend(player))
            {
                if (!friends[0].TryGetActivityGround(transform.position, out var ground, .35f) ||
                    Mathf.Abs(transform.position.y - ground.y) > .8f)
                {
                    throw new InvalidOperationException("Mountain party loses actual ground: " +
                        transform.name + " at " + transform.position);
                }
                // Sphere of radius 3 centred one unit above the feet, ignoring triggers; touching
                // any collider in mountainWalkingHazards fails the walk.
                if (Physics.OverlapSphere(transform.position + Vector3.up, 3f, ~0, QueryTriggerInteraction.Ignore)
                    .Any(c => mountainWalkingHazards.Contains(c)))
                {
                    throw new InvalidOperationException("Mountain party approaches authored lava collision: " +
                        transform.name + " at " + transform.position);
                }
            }
            // Any relocation recorded in mountainRelocation fails the route, since it must be
            // walked continuously.
            if (mountainRelocation != null)
                throw new InvalidOperationException("Mountain follower relocated during the continuous route: " + mountainRelocation);
            if (motion.IsFlying || motion.IsSwimming)
                throw new InvalidOperationException("Outer-path walking substituted flight or swimming.");
            // Counts only observations that passed every check above.
            mountainWalkingSamples++;
        }

        /// <summary>
        /// Requires exactly one cooking resident before the retry, so zero or two cooks fail before
        /// TryStartNextCook runs. After invoking it, requires the cook count to still be one and
        /// the first cook's assignment token to be unchanged.
        /// </summary>
        void AssertPersonalMealRetryKeepsAssignment(HavenHouseholdMealService service,
            DragonetteRecoveryController[] residents)
        {
            // Same predicate feeds both counts so before and after are judged alike.
            Func<DragonetteRecoveryController, bool> cooking = resident => IsMealCook(service, resident);
            var cooks = residents.Where(cooking).ToArray();
            Require(cooks.Length == 1, "the actual supper starts with one owned cooking assignment");
            var token = cooks[0].ActiveAssignmentToken;
            typeof(HavenHouseholdMealService).GetMethod("TryStartNextCook", Private).Invoke(service, null);
            Require(residents.Count(cooking) == 1 && cooks[0].ActiveAssignmentToken == token,
                "a delayed retry preserves the actual cook and cannot launch overlapping meal assignments");
        }

        /// <summary>
        /// Reads the fire, cooking position and table radius through reflection and logs planar
        /// clearances. It then requires the cook point to be at least 4.24 from the fire and at
        /// least tableRadius plus 0.25 from the dining anchor; with a table radius of 2, that means
        /// 2.25.
        /// </summary>
        void AuditPersonalMealApproach()
        {
            var service = FindFirstObjectByType<HavenHouseholdMealService>();
            var fire = (DragonetteCookingFire)typeof(HavenHouseholdMealService)
                .GetField("cookingFire", Private).GetValue(service);
            var cook = (Transform)typeof(HavenHouseholdMealService)
                .GetField("cookingPosition", Private).GetValue(service);
            var table = HavenHouseholdMealService.DiningAnchor;
            var tableRadius = (float)typeof(HavenHouseholdMealService)
                .GetField("tableAvoidanceRadius", Private).GetValue(service);
            Debug.Log("PERSONAL_MEAL_GEOMETRY service=" + service.transform.position +
                " fire=" + fire.transform.position + " cook=" + cook.position +
                " table=" + table.position + " tableRadius=" + tableRadius +
                " fireClearance=" + PlanarDistance(cook.position, fire.transform.position) +
                " tableClearance=" + PlanarDistance(cook.position, table.position));
            Require(PlanarDistance(cook.position, fire.transform.position) >= 4.24f,
                "the actual cooking destination is outside the live fire safety radius");
            Require(PlanarDistance(cook.position, table.position) >= tableRadius + .25f,
                "the actual cooking destination is outside the live table routing radius");
        }

        /// <summary>
        /// Prepares Glimmer at a fixed origin and the player four units forward of the dining
        /// anchor. It logs nearby bodies, walk speed, furniture, components and overlapping
        /// colliders, and disables FollowMyLeader. For 12 real seconds it steers through
        /// MoveResidentTowards toward the approach, then the cook point. It finally replays one
        /// routing step from the end position, logs each stage, and requires arrival within 0.75 of
        /// the cook point.
        /// </summary>
        IEnumerator ProbePersonalCookApproach(HavenOccasionController owner)
        {
            var player = GameObject.FindGameObjectWithTag("Player").transform;
            var glimmerState = owner.FindCommunityFriend(HavenFriend.Glimmer);
            var glimmer = glimmerState.GetComponent<DragonetteRecoveryController>();
            var service = FindFirstObjectByType<HavenHouseholdMealService>();
            var cook = (Transform)typeof(HavenHouseholdMealService).GetField(
                "cookingPosition", Private).GetValue(service);
            var origin = new Vector3(-392.06f, 11.12f, -88.44f);
            var timeline = FindFirstObjectByType<MissionTimelineController>();
            // The timeline is hidden and the time scale set to 1 here, and both are repeated in
            // the loop whenever the scale returns to zero.
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            PrepareConversationFriend(owner, HavenFriend.Glimmer, player, origin);
            Require(glimmer.TryGetActivityGround(
                        HavenHouseholdMealService.DiningAnchor.position + Vector3.forward * 4f,
                        out var observerStart, .35f),
                    "the captured supper observer has actual grounded support");
            // Player is lifted 0.04 above the resolved ground.
            Move(player, observerStart + Vector3.up * .04f);
            var prepared = FindObjectsByType<global::CharacterBodyContact>(FindObjectsSortMode.None);
            for (int preparedIndex = 0; preparedIndex < prepared.Length; preparedIndex++)
            {
                var body = prepared[preparedIndex];
                body.Shape(out var bodyPosition, out var radius, out var halfHeight);
                // Only bodies within 20 units of the origin are logged.
                if (Vector3.Distance(bodyPosition, origin) < 20f)
                    Debug.Log("PERSONAL_APPROACH_BODY " + body.Root.name + " at=" + bodyPosition +
                        " radius=" + radius + " halfHeight=" + halfHeight + " active=" + body.Participates);
            }
            var profile = glimmer.GetComponentInChildren<
                DradeRa.CharacterReview.MidnightStageMotionProfile>();
            // 1.8 is the fallback when no motion profile exists; the steering loop always passes
            // 1.8.
            Debug.Log("PERSONAL_APPROACH_SPEED " + (profile ? profile.WorldWalkSpeed : 1.8f));
            // Disabling following keeps it from competing with the explicit MoveResidentTowards
            // calls below.
            glimmer.GetComponent<FollowMyLeader>().enabled = false;
            foreach (var furniture in FindObjectsByType<DradeRa.Creatures.Dragonettes.HavenFurnitureObstacle>(
                         FindObjectsSortMode.None).Where(o => Vector3.Distance(o.transform.position, origin) < 15f))
                Debug.Log("PERSONAL_APPROACH_FURNITURE " + furniture.name + " at=" +
                    furniture.transform.position + " radius=" +
                    typeof(DradeRa.Creatures.Dragonettes.HavenFurnitureObstacle)
                        .GetField("clearanceRadius", Private).GetValue(furniture));
            var residentBody = glimmer.GetComponent<CapsuleCollider>();
            var residentRb = glimmer.GetComponent<Rigidbody>();
            Debug.Log("PERSONAL_APPROACH_COMPONENTS " + string.Join(",", glimmer.GetComponents<Component>().Select(c => c.GetType().Name)) +
                " rb=" + residentRb.position + " kinematic=" + residentRb.isKinematic +
                " constraints=" + residentRb.constraints);
            // Tests each non-trigger collider within one unit of a point 0.35 above the origin
            // against the resident's capsule at its current pose; the resident's own child
            // colliders are skipped.
            foreach (var contact in Physics.OverlapSphere(origin + Vector3.up * .35f, 1f,
                         ~0, QueryTriggerInteraction.Ignore))
            {
                if (contact.transform.IsChildOf(glimmer.transform)) continue;
                var overlaps = Physics.ComputePenetration(residentBody, residentBody.transform.position,
                    residentBody.transform.rotation, contact, contact.transform.position, contact.transform.rotation,
                    out var direction, out var depth);
                Debug.Log("PERSONAL_APPROACH_CONTACT " + contact.name + " kind=" +
                    contact.GetType().Name + " convex=" + ((contact as MeshCollider)?.convex ?? false) +
                    " bounds=" + contact.bounds + " overlap=" + overlaps + " direction=" + direction + " depth=" + depth);
            }
            int probeFrames = 0;
            var approach = (Transform)typeof(HavenHouseholdMealService)
                .GetField("cookingApproach", Private).GetValue(service);
            Require(approach != null, "the real scene retains its explicit clear hearth approach");
            // Latches: once the resident comes within 0.5 of the approach, the target switches to
            // the cook point for the rest of the loop.
            bool passedApproach = false;
            var until = Time.realtimeSinceStartup + 12f;
            while (Time.realtimeSinceStartup < until)
            {
                if (Time.timeScale <= 0f)
                {
                    typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
                    Time.timeScale = 1f;
                }
                var before = glimmer.transform.position;
                if (Vector3.ProjectOnPlane(glimmer.transform.position - approach.position, Vector3.up).magnitude <= .5f)
                    passedApproach = true;
                typeof(DragonetteRecoveryController).GetMethod("MoveResidentTowards", Private)
                    .Invoke(glimmer, new object[] { passedApproach ? cook.position : approach.position, 1.8f });
                // Only the first five frames are logged, to compare the transform with the
                // rigidbody position.
                if (probeFrames++ < 5)
                    Debug.Log("PERSONAL_APPROACH_FRAME before=" + before + " after=" + glimmer.transform.position +
                        " rb=" + residentRb.position);
                // Advances one rendered frame per step, unlike the mountain walk's physics-step
                // wait.
                yield return null;
            }
            var position = glimmer.transform.position;
            // Probe is 0.06 units horizontally toward the cook point.
            var probe = position + Vector3.ProjectOnPlane(cook.position - position, Vector3.up).normalized * .06f;
            int detourSample = 0;
            // Replays the routing chain in order: meal-service route, furniture route, then step
            // resolution by furniture, fire, table and character bodies, each taking the previous
            // result. The log shows which stage alters the step.
            var detourTarget = HavenHouseholdMealService.RouteResident(position, cook.position, ref detourSample);
            DradeRa.Creatures.Dragonettes.HavenFurnitureObstacle stalledFurniture = null;
            int furnitureSample = 0;
            detourTarget = DradeRa.Creatures.Dragonettes.HavenFurnitureObstacle.RouteResident(
                position, detourTarget, ref stalledFurniture, ref furnitureSample);
            var directProbe = position + Vector3.ProjectOnPlane(detourTarget - position, Vector3.up).normalized * .06f;
            var stepAfterFurniture = DradeRa.Creatures.Dragonettes.HavenFurnitureObstacle.ResolveResidentStep(position, directProbe);
            var stepAfterFire = DradeRa.Creatures.Dragonettes.DragonetteCookingFire.ResolveResidentStep(position, stepAfterFurniture);
            var stepAfterTable = HavenHouseholdMealService.ResolveResidentStep(position, stepAfterFire);
            var stepAfterBody = CharacterCollisionPolicy.ResolveStep(glimmer.transform, position, stepAfterTable);
            // Reflection Invoke writes an out or ref result back into the argument array, so
            // projectArgs[1] holds the projected point afterwards.
            var projectArgs = new object[] { stepAfterBody, Vector3.zero, .35f };
            var projectedOk = (bool)typeof(DragonetteRecoveryController).GetMethod("TryProjectToGround",
                Private)
                .Invoke(glimmer, projectArgs);
            var footing = glimmer.GetComponent<FollowMyLeader>().TryResolveWalkingStep(position, stepAfterBody, out var stepSupport);
            Debug.Log("PERSONAL_APPROACH_STEPS route=" + detourTarget + " direct=" + directProbe +
                " furniture=" + stepAfterFurniture + " fire=" + stepAfterFire + " table=" + stepAfterTable +
                " body=" + stepAfterBody + " projectedOK=" + projectedOk + " projected=" + projectArgs[1]?.ToString() +
                " footing=" + footing + " foot=" + stepSupport.point);
            foreach (var fire in FindObjectsByType<DradeRa.Creatures.Dragonettes.DragonetteCookingFire>(
                         FindObjectsSortMode.None).Where(f => Vector3.Distance(f.transform.position, position) < 15f))
                Debug.Log("PERSONAL_APPROACH_FIRE " + fire.name + " at=" + fire.transform.position +
                    " radius=" + fire.ResidentSafetyRadius);
            var blocked = glimmer.GetComponent<FollowMyLeader>().TryResolveWalkingStep(position, probe, out var support);
            Debug.Log("PERSONAL_APPROACH_PROBE origin=" + origin + " at=" + position + " cook=" + cook.position +
                " timeScale=" + Time.timeScale + " delta=" + Time.deltaTime +
                " footing=" + blocked + " ground=" + support.point + " collider=" +
                (support.collider ? support.collider.name : "none"));
            // Four points around the probe, 0.2 apart; each ray starts 4 up and runs 8 down, with
            // hits sorted nearest first.
            foreach (var candidate in new[] { probe, probe + Vector3.right * .2f,
                         probe + Vector3.left * .2f, probe + Vector3.back * .2f })
                Debug.Log("PERSONAL_APPROACH_GROUND point=" + candidate + " hits=" + string.Join(";",
                    Physics.RaycastAll(candidate + Vector3.up * 4f, Vector3.down, 8f, ~0, QueryTriggerInteraction.Ignore)
                    .OrderBy(h => h.distance).Select(h => h.collider.name + ":" + h.point + ":" + h.normal)));
            // The loop ends only by timeout, so this distance is the sole pass condition for the
            // traversal.
            Require(Vector3.Distance(position, cook.position) < .75f,
                "the actual resident steering can traverse the captured stalled approach to the cooking point");
        }

        /// <summary>
        /// Emits one log line with fish inventories, fire state, private meal counters read by
        /// reflection, and each resident's state, assignment, activity and position.
        /// </summary>
        void LogPersonalSupper(DragonetteRecoveryController[] residents)
        {
            var service = FindFirstObjectByType<HavenHouseholdMealService>();
            var fire = (DragonetteCookingFire)typeof(HavenHouseholdMealService)
                .GetField("cookingFire", Private).GetValue(service);
            Debug.Log("PERSONAL_MEAL_DIAGNOSTIC raw=" + DradeRaSave.FishInventory +
                " cooked=" + DradeRaSave.CookedFishInventory +
                " cooking=" + fire.IsCooking +
                " remaining=" + typeof(DragonetteCookingFire).GetField("cookingRemaining", Private).GetValue(fire) +
                " chore=" + typeof(HavenHouseholdMealService).GetField("choreActive", Private).GetValue(service) +
                " served=" + typeof(HavenHouseholdMealService).GetField("servedMeals", Private).GetValue(service) +
                " eaten=" + typeof(HavenHouseholdMealService).GetField("eatenMeals", Private).GetValue(service) +
                " timeScale=" + Time.timeScale +
                " residents=" + string.Join(";", residents.Select(r => r.Identity.DisplayName + ":" +
                    r.State + ":assignment=" + r.HasActiveAssignment +
                    ":activity=" + r.IsPerformingResidentActivity + ":" + r.transform.position)));
        }

        /// <summary>
        /// Acts only when -havenCookApproachCandidate is on the command line. It grounds a point
        /// five units along world forward from the fire and builds a new transform there facing the
        /// fire horizontally. That transform is assigned to the service's private cookingApproach,
        /// and each call creates another GameObject.
        /// </summary>
        void PlaceCandidateCookApproach(HavenOccasionController owner)
        {
            if (!System.Environment.GetCommandLineArgs().Contains("-havenCookApproachCandidate")) return;
            var followerState = owner.FindCommunityFriend(HavenFriend.Glimmer);
            var follower = followerState.GetComponent<DragonetteRecoveryController>();
            var service = FindFirstObjectByType<HavenHouseholdMealService>();
            var cook = (Transform)typeof(HavenHouseholdMealService)
                .GetField("cookingPosition", Private).GetValue(service);
            var fire = (DragonetteCookingFire)typeof(HavenHouseholdMealService)
                .GetField("cookingFire", Private).GetValue(service);
            var comparisonPosition = fire.transform.position + Vector3.forward * 5f;
            Require(follower.TryGetActivityGround(comparisonPosition,
                    out var comparisonGround, .35f),
                "the proposed cook approach has actual dry terrain support");
            var authored = new GameObject("Candidate Clear Hearth Approach").transform;
            authored.SetPositionAndRotation(comparisonGround, Quaternion.LookRotation(
                Vector3.ProjectOnPlane(fire.transform.position - comparisonGround, Vector3.up)));
            typeof(HavenHouseholdMealService)
                .GetField("cookingApproach", Private).SetValue(service, authored);
        }

    }
}
