/*
 * Runs scripted review coroutines that steer the shared day/night clock, the main camera and
 * several characters, and capture frames. One routine sets lunar days 0 and 14 at hour 0,
 * photographs a camp from inside and from an approach point, and probes upward for the tent's
 * colliders. Another places eight adults at the pavilion's named anchors, measures their baked
 * skinned-mesh bounds in pavilion space, and probes for roof above and ground below each one. It
 * then captures the pavilion by day and on both moon nights, and hands the same actors to an
 * entrance routine that walks each one from its doorway to its place and back. The clock,
 * `Physics.queriesHitBackfaces` and the main camera are shared state, and the backface flag is
 * restored after every probe.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.CharacterReview;
using DradeRa.Weather;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenJourneyPartyReview : MonoBehaviour
    {
        /// <summary>
        /// The outer `finally` runs when the iterator finishes or is disposed, so the lunar
        /// override is cleared and the hour restored even if a `Require` inside the loop does not
        /// return normally.
        /// </summary>
        private IEnumerator VerifyAssignedCampMoonlight(Transform camp)
        {
            var camera = Camera.main;
            var clock = FantasyDayNightController.Active;
            var previousHour = clock.CurrentHour;
            try
            {
                foreach (var lunarDay in new[] { 0, 14 })
                {
                    clock.SetLunarDay(lunarDay);
                    clock.SetTimeOfDay(0f);
                    // Both points are in the camp's local space, so the camp's rotation and scale
                    // carry over: the eye sits 4.5 local units along +z and looks back toward
                    // local z -3.4.
                    camera.transform.position = camp.TransformPoint(new Vector3(0f, 3.2f, 4.5f));
                    camera.transform.LookAt(camp.TransformPoint(new Vector3(0f, 1.5f, -3.4f)));
                    // Real-time waits are unaffected by `Time.timeScale`, so the scene gets three
                    // wall-clock seconds to settle before the probe and capture.
                    yield return new WaitForSecondsRealtime(3f);
                    // With backface hits on, an upward ray from beneath a mesh collider also
                    // reports the triangles whose faces point away from it. The previous value is
                    // restored in the `finally`.
                    var queriesHitBackfaces = Physics.queriesHitBackfaces;
                    Physics.queriesHitBackfaces = true;
                    bool enclosedByAssignedCamp;
                    try
                    {
                        // Use the gameplay surface, not render triangles.
                        enclosedByAssignedCamp = Physics.RaycastAll(
                                camera.transform.position,
                                Vector3.up,
                                12f,
                                ~0,
                                QueryTriggerInteraction.Ignore)
                            .Any(h => h.collider.transform.IsChildOf(
                                camp.Find("Moonlight Communal Tent")));
                    }
                    finally
                    {
                        Physics.queriesHitBackfaces = queriesHitBackfaces;
                    }
                    // Passes only if some hit within 12 units straight above the eye belongs to
                    // the "Moonlight Communal Tent" child or its descendants.
                    Require(enclosedByAssignedCamp,
                        "assigned-party moonlight camera is inside the island tent beneath actual canvas");
                    var phase = lunarDay == 0 ? "NewMoon" : "FullMoon";
                    yield return Capture("AssignedCamp-Inside-" + phase);
                    // The approach view is 24 local units out along +z, aimed at local height 2
                    // above the camp origin.
                    camera.transform.position = camp.TransformPoint(new Vector3(0f, 3.5f, 24f));
                    camera.transform.LookAt(camp.TransformPoint(new Vector3(0f, 2f, 0f)));
                    yield return new WaitForSecondsRealtime(2f);
                    yield return Capture("AssignedCamp-Approach-" + phase);
                    // The clock is read back after both captures to confirm the override for this
                    // phase is still in force.
                    Require(clock.LunarDay == lunarDay,
                        "camp views use the existing clock's " + phase + " phase");
                }
            }
            finally
            {
                // The override is cleared before the saved hour is restored.
                clock.ClearLunarDayOverride();
                clock.SetTimeOfDay(previousHour);
            }
        }
        /// <summary>
        /// Bakes every enabled, active skinned renderer into one scratch mesh and grows an
        /// axis-aligned box over all vertices. Points are in world space, or in `frame`'s local
        /// space when a frame is given. The box starts at the first point with zero size, because
        /// growing a default box would always include the origin. For example, vertices at x = -1
        /// and x = 2 give center x 0.5 and extent 1.5. It throws if no renderer contributes a
        /// vertex.
        /// </summary>
        private static Bounds PavilionVisualBounds(GameObject actor, Transform frame = null)
        {
            var any = false;
            var bounds = default(Bounds);
            var mesh = new Mesh();
            foreach (var sourceRenderer in actor.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!sourceRenderer.enabled || !sourceRenderer.gameObject.activeInHierarchy) continue;
                // `useScale` is false, so the vertices come out in the renderer's local space and
                // `TransformPoint` below applies the transform, including its scale.
                sourceRenderer.BakeMesh(mesh, false);
                foreach (var vertex in mesh.vertices)
                {
                    var point = sourceRenderer.transform.TransformPoint(vertex);
                    if (frame) point = frame.InverseTransformPoint(point);
                    if (!any) { bounds = new Bounds(point, Vector3.zero); any = true; }
                    else bounds.Encapsulate(point);
                }
            }
            // The scratch mesh is created once for all renderers and destroyed after the loop.
            UnityEngine.Object.Destroy(mesh);
            if (!any) throw new InvalidOperationException("No active production skin on " + actor.name);
            return bounds;
        }
        private IEnumerator VerifyPavilionGathering()
        {
            var pavilion = GameObject.Find("Haven Rain Pavilion").transform;
            // `Single` requires exactly one heightmap-drawing terrain whose x/z footprint contains
            // the pavilion. The minimum edge is inclusive and the maximum exclusive, so a point on
            // a shared edge matches only one tile.
            var terrain = Terrain.activeTerrains.Single(t =>
                t.drawHeightmap
                && pavilion.position.x >= t.transform.position.x
                && pavilion.position.z >= t.transform.position.z
                && pavilion.position.x < t.transform.position.x + t.terrainData.size.x
                && pavilion.position.z < t.transform.position.z + t.terrainData.size.z);
            // Use the actual playable party and its actual grounded movement.
            var player = GameObject.FindGameObjectWithTag("Player");
            var movement = player.GetComponent<WowDragonController>();
            // Casts from 4 units above Gale's domicile arrival point down 30 units. Only
            // non-character hits with normal.y ≥ cos 34° (about 0.83, slopes of at most 34°) are
            // kept, and the lowest one is chosen. `First` throws if none remain.
            var floor = Physics.RaycastAll(
                    UnityEngine.Object.FindObjectsByType<DragonetteHomeAssignment>(FindObjectsSortMode.None)
                        .First(h => h.GetComponent<DragonetteIdentity>()?.DisplayName == "Gale")
                        .Domicile.ArrivalPoint.position + Vector3.up * 4f,
                    Vector3.down,
                    30f,
                    ~0,
                    QueryTriggerInteraction.Ignore)
                .Where(h => h.normal.y >= Mathf.Cos(34f * Mathf.Deg2Rad)
                    && !CharacterCollisionPolicy.IsCharacterCollider(h.collider))
                .OrderBy(h => h.point.y)
                .First();
            // The player is dropped 0.1 above that floor and given up to five game-time seconds to
            // report grounded.
            Move(player.transform, floor.point + Vector3.up * .1f);
            var landingDeadline = Time.time + 5f;
            while (!movement.IsOnGround && Time.time < landingDeadline) yield return null;
            Require(movement.IsOnGround,
                "pavilion fixture lands on authored Haven ground before adult selection");
            // The controller is disabled before stage selection and stays disabled; the entrance
            // routine later steps it by hand.
            movement.enabled = false;
            Require(player.GetComponent<MidnightMovementPilot>().SelectStage(
                    DragonetteDevelopmentStage.Adult),
                "pavilion fixture uses accepted adult Midnight");
            var recovery = UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(FindObjectsSortMode.None);
            // Controlled observation: show the accepted adult in all eight
            // authored Haven idle envelopes. This is not evidence of an
            // accepted eight-member party selection or roster persistence.
            var names = new[] { "Violet", "Midnight", "Rosie", "Fern", "Blaze", "Tide", "Gale", "Glimmer" };
            var actors = new GameObject[names.Length];
            for (var i = 0; i < names.Length; i++)
            {
                if (names[i] == "Midnight")
                {
                    actors[i] = player;
                }
                else
                {
                    // `Single` needs exactly one recovery controller with that display name.
                    var resident = recovery.Single(r => r.Identity.DisplayName == names[i]);
                    DradeRaSave.TryAdvanceDragonetteDevelopmentStage(
                        resident.RecoveryOrder,
                        DragonetteDevelopmentStage.Adult);
                    // The private `CancelTreeTraversal` method is found by name through
                    // reflection, then the resident's controller and follower are disabled.
                    typeof(DragonetteRecoveryController)
                        .GetMethod("CancelTreeTraversal", Private)
                        .Invoke(resident, null);
                    resident.GetComponent<DragonetteLifeStageVisuals>().ApplyCurrentStage();
                    resident.enabled = false;
                    resident.GetComponent<FollowMyLeader>().enabled = false;
                    actors[i] = resident.gameObject;
                }
                // Kinematic bodies keep physics from moving the actors while their bounds are
                // measured; each actor takes its anchor's rotation.
                actors[i].GetComponent<Rigidbody>().isKinematic = true;
                actors[i].transform.rotation =
                    pavilion.Find("Gathering Anchors/" + names[i] + " Place").rotation;
            }
            // One frame passes after the stage, rotation and physics changes above, before any
            // mesh is baked.
            yield return null;
            var bounds = new System.Collections.Generic.List<Bounds>();
            for (var i = 0; i < names.Length; i++)
            {
                // Fit the accepted adult's rendered bounds to the anchor's
                // x/z and ground height, then measure it in pavilion space.
                var anchorReference = pavilion.Find("Gathering Anchors/" + names[i] + " Place");
                Require(anchorReference,
                    "authored pavilion gathering anchor exists for " + names[i]);
                var anchor = anchorReference.position;
                // The world-space box is shifted so its bottom-center lands on the anchor. For
                // example, anchor (10, 2, 5) with center x/z (9, 4.5) and min.y 1.6 gives delta
                // (1, 0.4, 0.5).
                var naturalBounds = PavilionVisualBounds(actors[i]);
                var delta = anchor - new Vector3(
                    naturalBounds.center.x,
                    naturalBounds.min.y,
                    naturalBounds.center.z);
                Move(actors[i].transform, actors[i].transform.position + delta);
                // Measured again after the move, now in pavilion space, so the aisle and roof
                // checks work in the pavilion's local axes.
                var b = PavilionVisualBounds(actors[i], pavilion);
                bounds.Add(b);
                Debug.Log("HAVEN_PAVILION_ADULT name=" + names[i] + " bounds=" + b);
                // The 1.2 world-unit clearance is converted to pavilion-local z; with lossyScale.z
                // of 2 it becomes 0.6. Together the two sides leave an aisle 2.4 world units wide
                // around local z = 0.
                var safeSide = 1.2f / pavilion.lossyScale.z;
                Require(i < 4 ? b.min.z >= safeSide : b.max.z <= -safeSide,
                    names[i] + " preserves central walking aisle: " + b);
                var queriesHitBackfaces = Physics.queriesHitBackfaces;
                Physics.queriesHitBackfaces = true;
                try
                {
                    // Samples a 3×3 grid over the box's min, center and max in x and z. Each point
                    // must have pavilion geometry within 20 units above a spot 0.02 over the box
                    // top.
                    foreach (var x in new[] { b.min.x, b.center.x, b.max.x })
                    foreach (var z in new[] { b.min.z, b.center.z, b.max.z })
                    {
                        var ceiling = pavilion.TransformPoint(
                            new Vector3(x, b.max.y, z)) + Vector3.up * .02f;
                        Require(Physics.RaycastAll(
                                    ceiling,
                                    Vector3.up,
                                    20f,
                                    ~0,
                                    QueryTriggerInteraction.Ignore)
                                .Any(h => h.collider.transform.IsChildOf(pavilion)),
                            names[i] + " evaluated adult skin remains beneath actual pavilion roof");
                        // The ground probe starts 1 unit above pavilion-local y 0 and reaches 3
                        // units down. It needs a walkable, non-character hit within 0.65 of that
                        // floor height.
                        var floorPoint = pavilion.TransformPoint(new Vector3(x, 0f, z));
                        Require(Physics.RaycastAll(
                                    floorPoint + Vector3.up,
                                    Vector3.down,
                                    3f,
                                    ~0,
                                    QueryTriggerInteraction.Ignore)
                                    .Any(h => !CharacterCollisionPolicy.IsCharacterCollider(h.collider)
                                        && h.normal.y >= Mathf.Cos(34f * Mathf.Deg2Rad)
                                        && Mathf.Abs(h.point.y - floorPoint.y) < .65f),
                            names[i] + " evaluated adult envelope has actual dry ground beneath the roof");
                    }
                }
                finally
                {
                    Physics.queriesHitBackfaces = queriesHitBackfaces;
                }
            }
            // Checks all 28 unordered pairs of the eight pavilion-space boxes for overlap.
            for (var i = 0; i < names.Length; i++)
                for (var j = i + 1; j < names.Length; j++)
                    Require(!bounds[i].Intersects(bounds[j]),
                        names[i] + " and " + names[j] + " idle skins are separate");
            // Detach the replay camera from its residents before recapturing
            // the actual authored pavilion from the same non-child viewpoint.
            var camera = Camera.main;
            // Every behaviour on the camera except the URP camera data has its coroutines stopped
            // and is disabled. `SetParent(null, true)` then detaches it while keeping its world
            // pose.
            foreach (var behavior in camera.GetComponents<MonoBehaviour>())
            {
                // Keep the render pipeline's camera data; stop every other
                // camera behaviour.
                if (behavior is UnityEngine.Rendering.Universal.UniversalAdditionalCameraData) continue;
                behavior.StopAllCoroutines();
                behavior.enabled = false;
            }
            camera.transform.SetParent(null, true);
            camera.transform.position = pavilion.TransformPoint(new Vector3(0f, 5f, 27f));
            camera.transform.LookAt(pavilion.position + Vector3.up * 5f);
            var clock = FantasyDayNightController.Active;
            // The day shot is taken at hour 9, and each night shot at hour 21 under lunar day 0
            // and then 14.
            clock.SetTimeOfDay(9f);
            yield return new WaitForSecondsRealtime(3f);
            yield return HavenWeatherReview.Capture(camera, output, "Pavilion-Eight-Adults-Day");
            foreach (var lunar in new[] { 0, 14 })
            {
                clock.SetLunarDay(lunar);
                clock.SetTimeOfDay(21f);
                yield return new WaitForSecondsRealtime(3f);
                yield return HavenWeatherReview.Capture(camera, output, lunar == 0 ? "Pavilion-Eight-NewMoon" : "Pavilion-Eight-FullMoon");
            }
            // The array length comes from `names`, so this records the fixed count of eight
            // placements.
            Require(actors.Length == 8,
                "eight controlled adult placements rendered; no eight-member journey claim");
            // The override is cleared and the clock set back to day before the entrance test.
            clock.ClearLunarDayOverride();
            clock.SetTimeOfDay(9f);
            yield return VerifyPavilionEntrances(actors, pavilion, terrain);
            // The final wide view is taken from pavilion-local (24, 19, 30).
            camera.transform.position = pavilion.TransformPoint(new Vector3(24f, 19f, 30f));
            camera.transform.LookAt(pavilion.position + Vector3.up * 5f);
            yield return HavenWeatherReview.Capture(camera, output, "Pavilion-Gathering-After-Access");
        }
        /// <summary>
        /// Each actor's current position is taken as its target. Every actor is then moved to a
        /// staging spot and walked in two legs: entry from its doorway to its place, then exit back
        /// to the doorway. Each result goes to `Require`, and finally every actor is restored to
        /// its target.
        /// </summary>
        private IEnumerator VerifyPavilionEntrances(
            GameObject[] actors, Transform pavilion, Terrain terrain)
        {
            // `TrySelectFromHud` is called on each recovery controller in the `ResidentFollowing`
            // state before any movement.
            foreach (var r in UnityEngine.Object.FindObjectsByType<DragonetteRecoveryController>(
                FindObjectsSortMode.None))
                if (r.State == DragonetteRecoveryState.ResidentFollowing)
                    r.TrySelectFromHud();
            // The targets must be copied before the staging loop moves the actors away from their
            // anchors.
            var targets = actors.Select(a => a.transform.position).ToArray();
            for (var i = 0; i < actors.Length; i++)
            {
                // Staging spots run along pavilion-local z = 16, with x = -22 − 2i; for example, i
                // = 3 gives x = -28. `SampleHeight` is relative to the terrain, so the terrain's y
                // is added, plus 0.025.
                var start = pavilion.TransformPoint(new Vector3(-22f - i * 2f, 0f, 16f));
                start.y = terrain.SampleHeight(start) + terrain.transform.position.y + .025f;
                Move(actors[i].transform, start);
            }
            // Entry runs the −z side (4–7) first and the player (index 1) last; exit starts with
            // the player and ends with the −z side.
            for (var leg = 0; leg < 2; leg++)
            foreach (var index in leg == 0
                ? new[] { 4, 5, 6, 7, 0, 2, 3, 1 }
                : new[] { 1, 3, 2, 0, 7, 6, 5, 4 })
            {
                var actor = actors[index];
                var target = targets[index];
                var localTarget = pavilion.InverseTransformPoint(target);
                // The existing communal party model traverses one lateral
                // lane to a doorway instead of making many independent doors.
                var doorwayTarget = pavilion.TransformPoint(
                    new Vector3(localTarget.x, 0f, index < 4 ? 12f : -12f));
                // On exit the grounded doorway becomes the goal; on entry the actor is teleported
                // to the doorway and faced inward instead.
                if (leg == 1)
                {
                    // Exit traverses the same lane back out to its doorway.
                    target = doorwayTarget;
                    target.y = terrain.SampleHeight(target)
                        + terrain.transform.position.y + .025f;
                }
                doorwayTarget.y = terrain.SampleHeight(doorwayTarget)
                    + terrain.transform.position.y + .025f;
                if (leg == 0)
                {
                    Move(actor.transform, doorwayTarget);
                    actor.transform.rotation = Quaternion.LookRotation(
                        pavilion.TransformDirection(
                            index < 4 ? Vector3.back : Vector3.forward));
                }
                var body = actor.GetComponent<Rigidbody>();
                // The body stays dynamic during the walk, which is limited to 35 game-time
                // seconds.
                body.isKinematic = false;
                var deadline = Time.time + 35f;
                // Residents follow a temporary guide object through their own follower movement,
                // stopping within 0.3 horizontally. The formation, follow target and guide are
                // cleared afterwards.
                if (index != 1)
                {
                    // Use the recovery follower's own movement toward an
                    // isolated target instead of the player controller.
                    var guide = new GameObject(
                        "Isolated Pavilion Approach Target");
                    guide.transform.position = target;
                    var follower = actor.GetComponent<FollowMyLeader>();
                    follower.enabled = true;
                    follower.allowFlight = false;
                    follower.allowSwimming = false;
                    follower.BeginFollowing(guide.transform, true);
                    Require(follower.TrySetJourneyFormation(this, Vector3.zero, .2f),
                        "fixture owns individual pavilion entry target " + actor.name);
                    while (Time.time < deadline && Vector3.ProjectOnPlane(
                        actor.transform.position - target, Vector3.up).magnitude > .3f)
                        yield return null;
                    follower.ClearJourneyFormation(this);
                    follower.StopFollowing(actor.transform.position);
                    follower.enabled = false;
                    UnityEngine.Object.Destroy(guide);
                }
                else
                {
                    // The player's controller was disabled earlier, so Unity never calls its
                    // `FixedUpdate`. The loop sets its private inputs and yaw toward the target,
                    // then invokes `FixedUpdate` once per physics step until within 0.5.
                    var movement = actor.GetComponent<WowDragonController>();
                    typeof(WowDragonController).GetField("forwardInput", Private).SetValue(movement, 1f);
                    typeof(WowDragonController).GetField("strafeInput", Private).SetValue(movement, 0f);
                    typeof(WowDragonController).GetField("turnInput", Private).SetValue(movement, 0f);
                    typeof(WowDragonController).GetField("rightMouseHeld", Private).SetValue(movement, true);
                    var step = typeof(WowDragonController).GetMethod("FixedUpdate", Private);
                    while (Time.time < deadline
                        && Vector3.ProjectOnPlane(actor.transform.position - target, Vector3.up).magnitude > .5f)
                    {
                        var desired = Vector3.ProjectOnPlane(target - actor.transform.position, Vector3.up);
                        // `desired` cannot be zero here, because the loop only runs while the
                        // horizontal distance exceeds 0.5.
                        typeof(WowDragonController).GetField("yaw", Private).SetValue(movement, Quaternion.LookRotation(desired).eulerAngles.y);
                        step.Invoke(movement, null);
                        yield return new WaitForFixedUpdate();
                    }
                    typeof(WowDragonController).GetField("forwardInput", Private).SetValue(movement, 0f);
                    typeof(WowDragonController).GetField("rightMouseHeld", Private).SetValue(movement, false);
                }
                Debug.Log("HAVEN_PAVILION_ACCESS leg=" + leg
                    + " actor=" + actor.name + " actual=" + actor.transform.position
                    + " target=" + target);
                // The 0.6 tolerance is looser than both stopping distances (0.3 and 0.5), so only
                // a timeout can leave an actor outside it.
                Require(Vector3.ProjectOnPlane(actor.transform.position - target, Vector3.up).magnitude <= .6f,
                    "accepted adult " + actor.name + (leg == 0 ? " enters" : " exits")
                    + " pavilion using actual grounded movement");
                body.isKinematic = true;
                // Adult glide/vault/slide can rotate and elevate the visual
                // skin. Clear only this completed playable traversal state.
                actor.transform.rotation = pavilion.rotation
                    * Quaternion.Euler(0f, index < 4 ? 180f : 0f, 0f);
                var visuals = actor.GetComponent<DragonetteLifeStageVisuals>();
                if (visuals) visuals.SetLocomotionState(false, false, true, true);
                // After exiting, each actor returns to the staging spot it started from.
                if (leg == 1)
                {
                    var ground = pavilion.TransformPoint(
                        new Vector3(-22f - index * 2f, 0f, 16f));
                    ground.y = terrain.SampleHeight(ground)
                        + terrain.transform.position.y + .025f;
                    Move(actor.transform, ground);
                }
            }
            // All actors go back to their recorded anchor positions, followed by a half-second
            // real-time settle.
            for (var i = 0; i < actors.Length; i++) Move(actors[i].transform, targets[i]);
            yield return new WaitForSecondsRealtime(.5f);
        }
    }
}
