/*
 * Checks, by calling the dragon controller's private camera methods through reflection, that the
 * orbit camera stays under a shelter's roof while the player stands inside it. Both coroutines
 * first stop the controller's own updates and make the player kinematic, so only the reflected
 * UpdateCamera calls with a fixed 1/60 step move the camera. The edge check samples grounded
 * off-centre spots across each shelter's collider bounds and runs a yaw, pitch and distance sweep
 * from each spot. The interior check sweeps orbits from near the shelter root, then walks the
 * player out and back in to confirm the roof constraint is released and picked up again.
 * Physics.queriesHitBackfaces is switched on only around the support and footprint queries and put
 * back afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DradeRa.CameraSystem;
using DradeRa.Weather;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenJourneyPartyReview : MonoBehaviour
    {
        /// <summary>
        /// Coroutine run on four named shelters; any failed check throws or goes through Require,
        /// and the clearance sphere built here is destroyed only after every shelter passes.
        /// </summary>
        IEnumerator VerifyShelterCameraEdges()
        {
            var player = GameObject.FindGameObjectWithTag("Player");
            var controller = player.GetComponent<WowDragonController>();
            // With the component disabled Unity stops calling its Update, so the camera moves only
            // through the reflected calls below.
            controller.enabled = false;
            // Kinematic keeps gravity and contacts from shifting the player between Move and the
            // checks that follow it.
            player.GetComponent<Rigidbody>().isKinematic = true;
            var body = player.GetComponent<CapsuleCollider>();
            player.GetComponent<CharacterBodyContact>().Shape(out _, out _, out _);
            var camera = Camera.main;
            controller.cameraTransform = camera.transform;
            // Trigger sphere sized to the controller's camera collision radius; it is used only as
            // the shape passed to ComputePenetration at the camera position.
            var cameraProbe = new GameObject("Review camera clearance sphere").AddComponent<SphereCollider>();
            cameraProbe.isTrigger = true;
            cameraProbe.radius = controller.cameraCollisionRadius;
            var type = typeof(WowDragonController);
            var update = type.GetMethod("UpdateCamera", Private);
            var calculate = type.GetMethod("CalculateCameraTarget", Private);
            var probe = type.GetMethod("TryGetCameraShelterRoof", Private);
            var footprint = type.GetMethod("CameraFootprintHasRoof", Private);
            var boundaries = FindObjectsByType<ShelterCameraBoundary>(FindObjectsSortMode.None);
            // Clearing both private flags before sampling, so the camera is tested in its ground
            // mode.
            type.GetField("flying", Private).SetValue(controller, false);
            type.GetField("swimming", Private).SetValue(controller, false);
            Require(AudioListener.volume == 0f, "shelter camera edge review stays muted");

            foreach (var name in new[] { "Haven Rain Pavilion", "Moon and Wave Tipi", "Whispering Timber Cabin", "Pinewatch Communal Camp" })
            {
                // Single throws if no boundary, or more than one, has this name.
                var shell = boundaries.Single(b => b.name == name).transform;
                // Only enabled, non-trigger colliders count as structure; they supply the bounds,
                // the body penetration test and the camera sphere test.
                var solid = shell.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToArray();
                Require(solid.Length > 0, name + " has actual structural collision");
                // World-space box around every solid collider, started from the first one and
                // grown with Encapsulate.
                var bounds = solid[0].bounds;
                foreach (var shape in solid.Skip(1)) bounds.Encapsulate(shape.bounds);
                var points = new List<Vector3>();
                var noSupport = 0;
                var penetrated = 0;
                var noRoof = 0;
                Debug.Log($"SHELTER_EDGE_GEOMETRY name={name} root={shell.position} bounds={bounds} body={body.bounds}");
                // Five radii times eight 45-degree angles give 40 candidate spots; for example
                // radial 0.45 at 90 degrees gives x at the centre and z at centre.z plus 0.45
                // times extents.z.
                foreach (var radial in new[] { 0.15f, 0.30f, 0.45f, 0.75f, 0.90f })
                for (var degree = 0; degree < 360; degree += 45)
                {
                    var radians = degree * Mathf.Deg2Rad;
                    var position = new Vector3(
                        bounds.center.x + Mathf.Cos(radians) * bounds.extents.x * radial,
                        shell.position.y,
                        bounds.center.z + Mathf.Sin(radians) * bounds.extents.z * radial);
                    // The ray starts 3 above the root height and runs 6 down, covering 3 either
                    // way; it keeps surfaces facing mostly upward (normal.y above 0.5) that are
                    // not character colliders, highest first.
                    var ground = Physics.RaycastAll(position + Vector3.up * 3f, Vector3.down, 6f, ~0, QueryTriggerInteraction.Ignore)
                        .Where(h => h.normal.y > .5f && h.point.y <= shell.position.y + 3f && !CharacterCollisionPolicy.IsCharacterCollider(h.collider))
                        .OrderByDescending(h => h.point.y)
                        .ToArray();
                    // Spots with no floor under them are counted and dropped, not failed.
                    if (ground.Length == 0)
                    {
                        noSupport++;
                        continue;
                    }
                    // Standing 0.04 above the chosen surface keeps the body from starting in
                    // contact with the floor.
                    position.y = ground[0].point.y + .04f;
                    Move(player.transform, position);
                    // Rejects the spot if the body's capsule, at its pose after Move, sinks more
                    // than 0.02 into any structural collider.
                    if (solid.Any(c => Physics.ComputePenetration(body, body.transform.position, body.transform.rotation, c, c.transform.position, c.transform.rotation, out _, out var depth) && depth > .02f))
                    {
                        penetrated++;
                        continue;
                    }
                    // The out argument comes back in slot 1 of the array; because of the
                    // short-circuit, it is cast only when the probe succeeded, and it must belong
                    // to this same shelter.
                    var target = (Vector3)calculate.Invoke(controller, null);
                    object[] roofProbe = { target, null };
                    if (!(bool)probe.Invoke(controller, roofProbe) || ((Collider)roofProbe[1]).GetComponentInParent<ShelterCameraBoundary>().transform != shell)
                    {
                        noRoof++;
                        continue;
                    }
                    points.Add(position);
                }
                Debug.Log($"SHELTER_EDGE_POSITIONS name={name} valid={points.Count} noSupport={noSupport} penetrated={penetrated} noRoof={noRoof}");
                // At least 4 of the 40 candidates must pass all three filters.
                Require(points.Count >= 4, name + " provides at least four grounded non-penetrating off-centre review positions; found=" + points.Count);
                var frames = 0;
                var minimumDistance = float.MaxValue;
                var worstPlayer = default(Vector3);
                var worstCamera = default(Vector3);
                var worstRotation = default(Quaternion);
                // Each spot runs 2 pitches times 2 distances times 4 yaws, which is 16 orbits of 3
                // frames, or the 48 frames checked after the loop.
                for (var position = 0; position < points.Count; position++)
                {
                    Move(player.transform, points[position]);
                    foreach (var pitch in new[] { 15f, 50f })
                    foreach (var distance in new[] { 3f, 12f })
                    for (var yaw = 0; yaw < 360; yaw += 90)
                    {
                        type.GetField("yaw", Private).SetValue(controller, (float)yaw);
                        type.GetField("pitch", Private).SetValue(controller, pitch);
                        controller.cameraDistance = distance;
                        // Putting the camera 20 units out on each axis makes every orbit begin
                        // outside, so the first update must pull it back under the roof.
                        camera.transform.position = bounds.center + new Vector3(20f, 20f, 20f);
                        for (var frame = 0; frame < 3; frame++)
                        {
                            update.Invoke(controller, new object[] { 1f / 60f });
                            var expected = (Vector3)calculate.Invoke(controller, null);
                            var cameraArguments = new object[] { expected, null };
                            // Losing the roof at any frame aborts straight away with the spot that
                            // failed.
                            if (!(bool)probe.Invoke(controller, cameraArguments))
                                throw new InvalidOperationException($"{name} lost covered camera ownership at {points[position]}");
                            // Slot 3 starts at zero and holds the underside height after the call,
                            // which the next check reads.
                            var footprintArguments = new object[] { expected, camera.transform.position, cameraArguments[1], 0f };
                            // Backface hits stay on only for the footprint query; the old setting
                            // is restored before any later physics query.
                            var previousBackfaces = Physics.queriesHitBackfaces;
                            Physics.queriesHitBackfaces = true;
                            var inside = (bool)footprint.Invoke(controller, footprintArguments);
                            Physics.queriesHitBackfaces = previousBackfaces;
                            // The camera centre must sit at least one collision radius below the
                            // underside, less a 0.005 tolerance.
                            if (!inside || camera.transform.position.y > (float)footprintArguments[3] - controller.cameraCollisionRadius + .005f)
                                throw new InvalidOperationException($"{name} camera escaped from position {points[position]} target={expected:F4} camera={camera.transform.position:F4} inside={inside} underside={footprintArguments[3]} radius={controller.cameraCollisionRadius} roof={((Collider)cameraArguments[1]).name} bounds={((Collider)cameraArguments[1]).bounds} yaw={yaw} pitch={pitch} frame={frame}");
                            foreach (var shape in solid)
                                if (Physics.ComputePenetration(cameraProbe, camera.transform.position, Quaternion.identity, shape, shape.transform.position, shape.transform.rotation, out var normal, out var depth) && depth > .04f)
                                    throw new InvalidOperationException($"{name} camera intersects actual structure at {camera.transform.position:F4} collider={shape.name} depth={depth} normal={normal} target={expected} position={points[position]} yaw={yaw} pitch={pitch} distance={distance} frame={frame} groundClearance={controller.cameraGroundClearance}");
                            // The closest camera-to-target separation is kept together with its
                            // pose, so that view can be captured later.
                            var separation = Vector3.Distance(expected, camera.transform.position);
                            if (separation < minimumDistance)
                            {
                                minimumDistance = separation;
                                worstPlayer = points[position];
                                worstCamera = camera.transform.position;
                                worstRotation = camera.transform.rotation;
                            }
                            frames++;
                        }
                        // One real frame is yielded per orbit, after its three simulated updates.
                        yield return null;
                    }
                    // Only the first valid spot of each shelter is captured.
                    if (position == 0)
                        yield return Capture("Camera-Edge-" + name.Replace(" ", "-"));
                }
                // Required gap is the larger horizontal half-extent of the body bounds plus the
                // camera radius plus 0.08; for example, extents 0.6 and 0.4 with radius 0.3 give
                // 0.98.
                var clear = Mathf.Max(body.bounds.extents.x, body.bounds.extents.z) + controller.cameraCollisionRadius + .08f;
                Require(minimumDistance >= clear, name + " off-centre orbits clear Midnight's fitted body and camera sphere; minimum=" + minimumDistance + " required=" + clear);
                var probeField = (SphereCollider)type.GetField("cameraClearanceShape", Private).GetValue(controller);
                // After the updates the controller's own clearance sphere must exist, be a trigger
                // and be disabled.
                Require(probeField && !probeField.enabled && probeField.isTrigger, name + " clearance query never remains enabled for a physics step");
                Require(frames == points.Count * 48, name + " every outside-camera recovery and smoothed frame remains covered; positions=" + points.Count + " frames=" + frames);
                Move(player.transform, worstPlayer);
                // Restores the closest recorded view without another update, so the capture shows
                // that exact frame.
                camera.transform.SetPositionAndRotation(worstCamera, worstRotation);
                yield return Capture("Camera-Closest-" + name.Replace(" ", "-"));
                Debug.Log($"NATIVE_SHELTER_EDGE PASS name={name} positions={points.Count} frames={frames} minimumDistance={minimumDistance:F3}");
                worstPlayer = worstCamera = default;
                worstRotation = default;
            }

            Destroy(cameraProbe.gameObject);
        }

        /// <summary>
        /// A null argument tests three shelters and leaves out the camp that the edge check covers.
        /// </summary>
        IEnumerator VerifyShelterCameras(string[] requestedNames = null)
        {
            var player = GameObject.FindGameObjectWithTag("Player");
            var controller = player.GetComponent<WowDragonController>();
            controller.enabled = false;
            // Follower scripts are disabled too, so nothing else moves during the sweep.
            foreach (var leader in FindObjectsByType<FollowMyLeader>(FindObjectsSortMode.None)) leader.enabled = false;
            player.GetComponent<Rigidbody>().isKinematic = true;
            var camera = Camera.main;
            controller.cameraTransform = camera.transform;
            var type = typeof(WowDragonController);
            var update = type.GetMethod("UpdateCamera", Private);
            var calculate = type.GetMethod("CalculateCameraTarget", Private);
            var probe = type.GetMethod("TryGetCameraShelterRoof", Private);
            var footprint = type.GetMethod("CameraFootprintHasRoof", Private);
            var boundaries = FindObjectsByType<ShelterCameraBoundary>(FindObjectsSortMode.None);
            foreach (var name in requestedNames ?? new[] { "Haven Rain Pavilion", "Moon and Wave Tipi", "Whispering Timber Cabin" })
            {
                var shell = boundaries.Single(b => b.name == name).transform;
                if (name == "Moon and Wave Tipi")
                    Require(shell.localScale == Vector3.one, "Moonlight personal tipi retains original unit scale");
                // Starts 0.15 above the shelter root; the downward cast, made with backface hits
                // on, reaches 1 below that point and keeps only upward-facing colliders within
                // this shelter.
                var point = shell.position + Vector3.up * .15f;
                var previousSupportBackfaces = Physics.queriesHitBackfaces;
                Physics.queriesHitBackfaces = true;
                var supports = Physics.RaycastAll(point + Vector3.up * 3f, Vector3.down, 4f, ~0, QueryTriggerInteraction.Ignore)
                    .Where(h => h.collider.transform.IsChildOf(shell) && h.normal.y > .5f)
                    .OrderByDescending(h => h.point.y)
                    .ToArray();
                Physics.queriesHitBackfaces = previousSupportBackfaces;
                // With no floor found, the player stays at the root height plus 0.15.
                if (supports.Length > 0) point.y = supports[0].point.y + .15f;
                Move(player.transform, point);
                type.GetField("flying", Private).SetValue(controller, false);
                type.GetField("swimming", Private).SetValue(controller, false);
                var requests = 0;
                var minimumDistance = float.MaxValue;
                // 12 yaws times 3 distances times 2 pitches give 72 orbits of 8 frames each;
                // requests counts orbits, so the log reports requests times 8 frames.
                for (var yaw = 0; yaw < 360; yaw += 30)
                foreach (var distance in new[] { 2f, 6f, 14f })
                foreach (var pitch in new[] { 15f, 50f })
                {
                    type.GetField("yaw", Private).SetValue(controller, (float)yaw);
                    type.GetField("pitch", Private).SetValue(controller, pitch);
                    controller.cameraDistance = distance;
                    camera.transform.position = shell.position + new Vector3(20f, 20f, 20f);
                    // This sweep yields after every frame, unlike the edge check, which yields
                    // once per orbit.
                    for (var frame = 0; frame < 8; frame++)
                    {
                        update.Invoke(controller, new object[] { 1f / 60f });
                        var expected = (Vector3)calculate.Invoke(controller, null);
                        var arguments = new object[] { expected, null };
                        Require((bool)probe.Invoke(controller, arguments), name + " still owns camera target");
                        var footprintArguments = new object[] { expected, camera.transform.position, arguments[1], 0f };
                        var previousBackfaces = Physics.queriesHitBackfaces;
                        Physics.queriesHitBackfaces = true;
                        var inside = (bool)footprint.Invoke(controller, footprintArguments);
                        Physics.queriesHitBackfaces = previousBackfaces;
                        // This check uses a fixed 0.3 margin below the underside instead of the
                        // collision radius.
                        Require(inside && camera.transform.position.y <= (float)footprintArguments[3] - .3f, name + " smoothed camera remains inside");
                        var separation = Vector3.Distance(expected, camera.transform.position);
                        minimumDistance = Mathf.Min(minimumDistance, separation);
                        yield return null;
                    }
                    requests++;
                }
                // The closest camera must still stay more than 0.5 from its target.
                Require(minimumDistance > .5f, name + " retains useful view distance");
                // Thirty settling updates at distance 3, pitch 15 and the shelter's own heading
                // come before the interior capture.
                controller.cameraDistance = 3f;
                type.GetField("yaw", Private).SetValue(controller, shell.eulerAngles.y);
                type.GetField("pitch", Private).SetValue(controller, 15f);
                for (var frame = 0; frame < 30; frame++)
                {
                    update.Invoke(controller, new object[] { 1f / 60f });
                    yield return null;
                }
                yield return HavenWeatherReview.Capture(camera, output, "Camera-Inside-" + name.Replace(" ", "-"));

                // Moving 35 units along the shelter's forward axis and letting the camera run 60
                // updates sets up the release check.
                Move(player.transform, point + shell.forward * 35f);
                for (var frame = 0; frame < 60; frame++)
                {
                    update.Invoke(controller, new object[] { 1f / 60f });
                    yield return null;
                }
                var excluded = new object[] { (Vector3)calculate.Invoke(controller, null), null };
                // Outside, the probe must not find a roof for the current target.
                Require(!(bool)probe.Invoke(controller, excluded), name + " releases interior constraint outside");
                Move(player.transform, point);
                // A single update after returning must be enough to find the roof again and bring
                // the camera inside its footprint.
                update.Invoke(controller, new object[] { 1f / 60f });
                var restored = (Vector3)calculate.Invoke(controller, null);
                var reentryArguments = new object[] { restored, null };
                Require((bool)probe.Invoke(controller, reentryArguments), name + " reacquires interior after reentry");
                var restoredFootprintArguments = new object[] { restored, camera.transform.position, reentryArguments[1], 0f };
                var previousRestoredBackfaces = Physics.queriesHitBackfaces;
                Physics.queriesHitBackfaces = true;
                var restoredInside = (bool)footprint.Invoke(controller, restoredFootprintArguments);
                Physics.queriesHitBackfaces = previousRestoredBackfaces;
                Require(restoredInside, name + " recovers outside camera on first reentry update");
                Debug.Log($"NATIVE_SHELTER_CAMERA PASS name={name} orbitRequests={requests} smoothedFrames={requests * 8} minimumDistance={minimumDistance:F3} exitsAndReenters=True");
            }
        }

        /// <summary>
        /// Returns the first seed from 1 to 10000 whose evaluated weather has rain above 0.99 and
        /// flurry strength below 0.001; First throws if no seed qualifies.
        /// </summary>
        static int SelectAssignedCampWeatherSeed()
        {
            return Enumerable.Range(1, 10000).First(s =>
                HavenWeatherSchedule.Rain(HavenWeatherSchedule.Evaluate(s, 40, .375f, 12)) > .99f &&
                HavenSeasonalSnowSchedule.Evaluate(s, 40, .375f, 12).FlurryStrength < .001f);
        }

        /// <summary>
        /// Each call yields a new scope from a fresh Guid in "N" form, 32 hex digits with no
        /// hyphens, so review saves do not share a key.
        /// </summary>
        static string CreateReviewSaveScope()
        {
            return "HavenJourneyPartyReview." + Guid.NewGuid().ToString("N");
        }
    }
}
