/*
 * Runs a scripted runtime review of three offshore islands, but only when the process is started
 * with a specific command-line flag; otherwise it does nothing. Install creates a persistent
 * object before the first scene loads. Its Start coroutine steps Capture through a hand-driven
 * stack, so nested IEnumerators run as sub-routines and an exception at any depth writes
 * Failure.txt and quits with code 1. Capture and its helpers each check one area: collision, ocean
 * water, volcano streaming, lava and rock contact, Moonlight movement and island wildlife. A
 * failed check throws InvalidOperationException; a passed check logs a PASS line and saves PNG
 * frames into the output directory. The player rigidbody is moved for the contact tests, and its
 * position and settings are saved first and restored afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Moonlight;
using DradeRa.Water;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace DradeRa.Environments
{
    public sealed class OffshoreIslandReview : MonoBehaviour
    {
        /// <summary>
        /// Command-line flag that enables the review. Start reads the argument right after it as
        /// the output directory, so the flag must be followed by a path.
        /// </summary>
        const string Argument = "-offshoreIslandReview";

        /// <summary>
        /// Child names looked up under a lava root by both VerifyLavaCollision and
        /// TestPlayerLavaContacts. Each one must exist with a MeshCollider and a MeshFilter for
        /// those checks to pass.
        /// </summary>
        static readonly string[] LavaNames =
        {
            "Lava River",
            "Broken Lava Banks",
            "Crater Lava"
        };

        /// <summary>
        /// Checks wildlife on the Pinewatch and Birchrest islands. It first checks exact
        /// populations, level reef sand and that each reef fish can be captured once. It then
        /// watches rabbits and crabs every frame for 45 seconds of scaled time. After that it
        /// requires movement, hovering and fish respawn, and finally photographs each habitat.
        /// Capture reaches it through yield return, so Start's stack runs it as a nested routine.
        /// </summary>
        static IEnumerator TestIslandWildlife(Transform islands, Camera camera, string directory)
        {
            var rabbits = islands.GetComponentsInChildren<DradeRa.Creatures.Rabbits.RabbitRoamer>();
            var crabs = islands.GetComponentsInChildren<DradeRa.Aquatic.CrabShoreController>();
            var catchable = islands.GetComponentsInChildren<DradeRa.Creatures.Dragonettes.RespawningCatchableFish>();
            // The counts are exact, so adding or removing any rabbit, crab or catchable fish under
            // the islands root fails here.
            if (rabbits.Length != 6 || crabs.Length != 4 || catchable.Length != 64)
                throw new InvalidOperationException("Expected six island rabbits, four crabs and 64 catchable fish");
            // At the start each rabbit must be enabled, have navigation and stand no more than 6 m
            // from its Home.
            foreach (var rabbit in rabbits)
                if (!rabbit.enabled || !rabbit.HasNavigation ||
                    Vector3.Distance(rabbit.Home, rabbit.transform.position) > 6f)
                    throw new InvalidOperationException("Island rabbit lost home or navigation: " + rabbit.name);
            var reef = islands.GetComponentsInChildren<DradeRa.Aquatic.ReefCreatureMotion>();
            if (reef.Count(a => a.Behaviour == DradeRa.Aquatic.ReefCreatureMotion.Motion.Hover) != 6 ||
                reef.Count(a => a.Behaviour == DradeRa.Aquatic.ReefCreatureMotion.Motion.Attached) != 10)
                throw new InvalidOperationException("Expected six island seahorses and ten attached anemones");
            // Records each hovering seahorse's starting position, keyed by its component. After
            // the 45-second watch, a seahorse that has moved less than 0.02 m fails.
            var seahorses = reef.Where(a => a.Behaviour ==
                DradeRa.Aquatic.ReefCreatureMotion.Motion.Hover).ToDictionary(a => a,
                a => a.transform.position);
            foreach (var island in new[] { "Pinewatch", "Birchrest" })
            {
                // Each island has its own coral zone: east tipi for Pinewatch, south cabin for
                // Birchrest. The same mapping is repeated for the screenshot tour below.
                var reefZone = islands.Find(island)
                    .Find("Island Wildlife/" + (island == "Pinewatch"
                        ? "East Tipi Coral Zone"
                        : "South Cabin Coral Zone"));
                var reefSand = reefZone.Find("Level Sand Bed")
                    .GetComponent<MeshCollider>();
                // Probes a grid of odd local coordinates from -13 to 13 in steps of 2, which is 14
                // × 14 points. Points at radius 13 or more are skipped, so (13, 1) at about 13.04
                // is dropped and (11, 5) at about 12.08 is kept.
                for (int tileZ = -13; tileZ <= 13; tileZ += 2)
                    for (int tileX = -13; tileX <= 13; tileX += 2)
                    {
                        var horizontal = new Vector2(tileX, tileZ);
                        if (horizontal.magnitude >= 13f)
                            continue;
                        // The ray starts 10 m up in the zone's local space and travels 20 m down.
                        // The world-space hit must be at y 6.8 within 2 mm, so a missed ray or any
                        // bump fails.
                        if (!reefSand.Raycast(new Ray(reefZone.TransformPoint(
                            new Vector3(tileX, 10f, tileZ)), Vector3.down), out var sandHit,
                            20f) || Mathf.Abs(sandHit.point.y - 6.8f) > 0.002f)
                            throw new InvalidOperationException(
                                "Island reef sand is not level: " + island);
                    }
                // Each coral zone must also contain these three named children.
                foreach (var corner in new[] { "CoralCrescent", "CoralJunction", "CoralWonderland" })
                    if (!reefZone.Find(corner))
                        throw new InvalidOperationException("Missing newer wharf coral: " + corner);
            }
            // Maps every Swim-behaviour reef creature to its catchable fish component. A creature
            // without that component gives null, and the check below treats null as a failure.
            var fish = reef.Where(f => f.Behaviour ==
                DradeRa.Aquatic.ReefCreatureMotion.Motion.Swim)
                .Select(f => f.GetComponent<DradeRa.Creatures.Dragonettes.RespawningCatchableFish>())
                .ToArray();
            // For each fish, the first Capture must succeed, the fish must then report
            // unavailable, and a second Capture must fail. This proves a capture consumes the
            // fish. Respawn is checked only after the 45-second watch.
            foreach (var f in fish)
                if (!f || !f.Capture() || f.IsAvailable || f.Capture())
                    throw new InvalidOperationException("Island reef fish capture availability failed");
            // This uses scaled Time.time; Capture sets timeScale to 1 before getting here.
            float deadline = Time.time + 45f;
            while (Time.time < deadline)
            {
                foreach (var rabbit in rabbits)
                {
                    // Climbs to the transform directly under the islands root, which is the
                    // rabbit's own island, to find that island's ground collider.
                    var root = rabbit.transform;
                    while (root.parent && root.parent != islands)
                        root = root.parent;
                    var dry = root.Find("Ground LOD 97").GetComponent<MeshCollider>();
                    // Casts from 20 m above the rabbit down 40 m. The ground below must be at
                    // least 13.25 m high, the same dry threshold Capture uses for the Birchrest
                    // lawn. The rabbit must also stay within its profile homeRadius plus 0.7 m of
                    // home.
                    if (!dry.Raycast(new Ray(rabbit.transform.position + Vector3.up * 20f,
                        Vector3.down), out var ground, 40f) || ground.point.y < 13.25f ||
                        Vector3.Distance(rabbit.transform.position, rabbit.Home) >
                        rabbit.Profile.homeRadius + 0.7f)
                        throw new InvalidOperationException(
                            "Island rabbit left dry meadow: " + rabbit.name);
                }
                // Each crab's visual position must pass the crab's own safe-point test on every
                // frame.
                foreach (var crab in crabs)
                    if (!crab.IsSafePoint(crab.Visual.position))
                        throw new InvalidOperationException("Island crab left dry safe shore: " + crab.name);
                // Yields one frame per pass, so rabbits and crabs are checked on every frame of
                // the watch.
                yield return null;
            }
            foreach (var hover in seahorses)
                if (Vector3.Distance(hover.Key.transform.position, hover.Value) < 0.02f)
                    throw new InvalidOperationException("Seahorse did not hover: " + hover.Key.name);
            // After the watch, every rabbit needs at least one hop and 0.2 m of travel; the error
            // names the first rabbit that falls short.
            if (rabbits.Any(r => r.Hops < 1 || r.DistanceTravelled < 0.2f))
                throw new InvalidOperationException("Island rabbit did not roam: " +
                    rabbits.First(r => r.Hops < 1 || r.DistanceTravelled < 0.2f).name);
            // Every crab needs at least one forage and 0.15 m of travel.
            if (crabs.Any(c => c.Forages < 1 || c.DistanceTravelled < 0.15f))
                throw new InvalidOperationException("Island crab did not forage/scuttle: " +
                    crabs.First(c => c.Forages < 1 || c.DistanceTravelled < 0.15f).name);
            // Every fish captured before the watch must be available again by now.
            if (fish.Any(f => !f.IsAvailable))
                throw new InvalidOperationException("Reef fish did not respawn");
            // Screenshot tour per island: the rabbit meadow, one crab, the coral zone up close, an
            // aerial of the reef shore, then one hovering and one attached creature. Each view
            // waits one real second, then saves an offscreen frame and a native screen capture.
            foreach (var island in new[] { "Pinewatch", "Birchrest" })
            {
                var root = islands.Find(island);
                var wildlife = root.Find("Island Wildlife");
                var meadow = wildlife.Find("Rabbit Meadow/Meadow Home");
                camera.transform.position = meadow.position + new Vector3(5f, 3f, 5f);
                camera.transform.LookAt(meadow.position + Vector3.up * 0.3f);
                yield return new WaitForSecondsRealtime(1f);
                SaveFrame(camera, Path.Combine(directory, island + "-RabbitMeadow.png"));
                // SaveNativeFrame returns an IEnumerator, so Start's stack runs it to completion
                // before the camera moves on.
                yield return SaveNativeFrame(Path.Combine(directory, island + "-RabbitMeadow-Native.png"));
                var crab = wildlife.GetComponentsInChildren<DradeRa.Aquatic.CrabShoreController>().First();
                camera.transform.position = crab.Visual.position + new Vector3(3f, 1.5f, 3f);
                camera.transform.LookAt(crab.Visual.position);
                yield return new WaitForSecondsRealtime(1f);
                SaveFrame(camera, Path.Combine(directory, island + "-ShoreCrabs.png"));
                yield return SaveNativeFrame(Path.Combine(directory, island + "-ShoreCrabs-Native.png"));
                var reefZone = wildlife.Find(island == "Pinewatch" ? "East Tipi Coral Zone" : "South Cabin Coral Zone");
                camera.transform.position = reefZone.position + new Vector3(7f, 8f, 7f);
                camera.transform.LookAt(reefZone.position + Vector3.up * 5f);
                yield return new WaitForSecondsRealtime(1f);
                SaveFrame(camera, Path.Combine(directory, island + "-CoralAndFish.png"));
                yield return SaveNativeFrame(Path.Combine(directory, island + "-CoralAndFish-Native.png"));
                // For Pinewatch, subtracting Vector3.left puts the camera at zone + (22, 65, 0)
                // looking toward zone + (-25, 0, 0). For Birchrest it sits 22 m toward -z and
                // looks 25 m toward +z.
                var aerialDirection = island == "Pinewatch" ? Vector3.left : Vector3.forward;
                camera.transform.position = reefZone.position + Vector3.up * 65f - aerialDirection * 22f;
                camera.transform.LookAt(reefZone.position + aerialDirection * 25f);
                yield return new WaitForSecondsRealtime(1f);
                SaveFrame(camera, Path.Combine(directory, island + "-ReefShoreAerial.png"));
                yield return SaveNativeFrame(Path.Combine(directory, island + "-ReefShoreAerial-Native.png"));
                foreach (var motion in new[]
                    { DradeRa.Aquatic.ReefCreatureMotion.Motion.Hover,
                      DradeRa.Aquatic.ReefCreatureMotion.Motion.Attached })
                {
                    // Picks the first creature in the zone with each motion. The enum name goes
                    // into the file name, for example Pinewatch-Hover.png.
                    var creature = reefZone.GetComponentsInChildren<DradeRa.Aquatic.ReefCreatureMotion>()
                        .First(a => a.Behaviour == motion);
                    camera.transform.position = creature.transform.position +
                        new Vector3(2f, 1.1f, 2f);
                    camera.transform.LookAt(creature.transform.position + Vector3.up * 0.15f);
                    yield return new WaitForSecondsRealtime(1f);
                    SaveFrame(camera, Path.Combine(directory,
                        island + "-" + motion + ".png"));
                    yield return SaveNativeFrame(Path.Combine(directory,
                        island + "-" + motion + "-Native.png"));
                }
            }
            // The counts in this message are fixed text matching the exact populations checked
            // above.
            UnityEngine.Debug.Log("ISLAND_WILDLIFE_RUNTIME PASS rabbits=6 dryNavigation=True moving=True crabs=4 dryForage=True catchableFish=64 reefFishCaptureRespawn=True coralZones=2 levelSand=True seahorses=6 hovering=True anemones=10");
        }

        /// <summary>
        /// A collider counts as rock if it has one of three names or sits under a transform named
        /// Weathered Rock Shelves. GetComponentsInParent includes the collider's own transform.
        /// </summary>
        static bool Rock(Collider c) => c.name == "Rooted Fractured Bedrock" ||
            c.name == "Batched Shore Rocks" || c.name == "Basalt Outcrops" ||
            c.GetComponentsInParent<Transform>().Any(t => t.name == "Weathered Rock Shelves");

        /// <summary>
        /// Checks that the islands sit at their expected positions. It then drives the player at 12
        /// m/s into the top face of each rock type on the detail island, Pinewatch and Birchrest,
        /// and fails if no contact is registered or the player ends up behind the surface. Last, it
        /// builds a fixture beside a Pinewatch shore rock and, through reflection, makes Moonlight
        /// walk toward the rock for 5 seconds, failing if it ever overlaps solid geometry.
        /// </summary>
        static IEnumerator TestIslandRockContacts(WowDragonController player, Rigidbody body,
            Transform pine, Transform birch, Transform detail, Camera camera, string directory)
        {
            // Both island roots must be within 5 cm of fixed world positions at height 0.
            if (Vector3.Distance(pine.position, new Vector3(-668.34f, 0f, 187.9f)) > 0.05f ||
                Vector3.Distance(birch.position, new Vector3(-825.67f, 0f, -494.79f)) > 0.05f)
                throw new InvalidOperationException("Near-island move was not applied");
            // Position, constraints and gravity are saved here and restored once every rock has
            // been tested.
            var saved = body.position;
            var constraints = body.constraints;
            bool gravity = body.useGravity;
            // A LavaContactProbe is added to the player. For each target rock, the loop sets its
            // Target, clears Touched, and waits for Touched to become true.
            var probe = body.gameObject.AddComponent<LavaContactProbe>();
            // Uses the player's first enabled, non-trigger collider; its bounds set how far from
            // the surface the player starts.
            var playerCollider = body.GetComponentsInChildren<Collider>()
                .First(c => !c.isTrigger && c.enabled);
            // Gravity is turned off, and X and Z position plus rotation are frozen. Only the
            // vertical part of the applied velocity moves the body: a face normal with y 0.5 gives
            // about 6 m/s downward from the 12 m/s request.
            body.useGravity = false;
            body.constraints = RigidbodyConstraints.FreezePositionX |
                RigidbodyConstraints.FreezePositionZ |
                RigidbodyConstraints.FreezeRotation;
            foreach (var island in new[] { detail, pine, birch })
            {
                // Includes inactive children. A rock collider that is a trigger, disabled or
                // missing its mesh fails the island outright.
                var rocks = island.GetComponentsInChildren<MeshCollider>(true).Where(Rock).ToArray();
                if (rocks.Length == 0 || rocks.Any(c => c.isTrigger || !c.enabled || !c.sharedMesh))
                    throw new InvalidOperationException("Missing rocks on " + island.name);
                // Tests every collider with one of the three rock names, but only the first shelf
                // collider, so islands with many shelf pieces get a single shelf test.
                var contactRocks = rocks.Where(c => c.name == "Rooted Fractured Bedrock" ||
                    c.name == "Batched Shore Rocks" || c.name == "Basalt Outcrops" ||
                    c == rocks.FirstOrDefault(r => r.GetComponentsInParent<Transform>().Any(
                        t => t.name == "Weathered Rock Shelves")));
                foreach (var target in contactRocks)
                {
                    var mesh = target.sharedMesh;
                    // A mesh that is not readable gives empty arrays. The triangle scan is then
                    // skipped and the raycast fallback below is used.
                    var vertices = mesh.isReadable ? mesh.vertices : Array.Empty<Vector3>();
                    var triangles = mesh.isReadable ? mesh.triangles : Array.Empty<int>();
                    float highest = float.MinValue;
                    var point = default(Vector3);
                    var normal = default(Vector3);
                    // Finds the highest upward face: the world-space triangle normal, from a,b,c
                    // winding, must have y at least 0.5, which is within about 60° of up. The face
                    // with the highest centroid wins.
                    for (int i = 0; i < triangles.Length; i += 3)
                    {
                        var a = target.transform.TransformPoint(vertices[triangles[i]]);
                        var b = target.transform.TransformPoint(vertices[triangles[i + 1]]);
                        var c = target.transform.TransformPoint(vertices[triangles[i + 2]]);
                        var faceNormal = Vector3.Cross(b - a, c - a).normalized;
                        if (faceNormal.y < 0.5f)
                            continue;
                        var centre = (a + b + c) / 3f;
                        if (centre.y <= highest)
                            continue;
                        highest = centre.y;
                        point = centre;
                        normal = faceNormal;
                    }
                    // If no upward face was found, casts down from 1 m above the collider bounds
                    // across its full height plus 2 m, and uses that hit point and normal.
                    if (highest == float.MinValue)
                    {
                        var bounds = target.bounds;
                        if (!target.Raycast(new Ray(bounds.center + Vector3.up *
                            (bounds.extents.y + 1f), Vector3.down), out var exposed,
                            bounds.size.y + 2f))
                            throw new InvalidOperationException("Rock has no exposed collision surface " +
                                target.name);
                        point = exposed.point;
                        normal = exposed.normal;
                    }
                    // localCentre is the offset from the body pivot to the collider centre.
                    // Subtracting it places the collider centre, not the pivot, along the normal.
                    // For extents (0.5, 1, 0.5), with magnitude about 1.22, the centre starts
                    // about 2.72 m from the surface.
                    var localCentre = playerCollider.bounds.center - body.position;
                    body.position = point + normal * (playerCollider.bounds.extents.magnitude + 1.5f) -
                        localCentre;
                    body.linearVelocity = Vector3.zero;
                    // Syncs transforms so the physics scene sees the teleport before the next
                    // step.
                    Physics.SyncTransforms();
                    probe.Target = target;
                    probe.Touched = false;
                    // Allows 3 real seconds. Velocity is set again on every fixed step because a
                    // collision would otherwise stop the push.
                    float deadline = Time.realtimeSinceStartup + 3f;
                    while (!probe.Touched && Time.realtimeSinceStartup < deadline)
                    {
                        body.linearVelocity = -normal * 12f;
                        yield return new WaitForFixedUpdate();
                    }
                    body.linearVelocity = Vector3.zero;
                    // Fails if the probe never reported contact, or if the collider centre ends
                    // more than 0.15 m behind the surface plane along its normal, meaning the
                    // player tunnelled through.
                    if (!probe.Touched || Vector3.Dot(playerCollider.bounds.center - point,
                        normal) < -0.15f)
                        throw new InvalidOperationException("Player passed through rock " + target.name);
                    UnityEngine.Debug.Log("ISLAND_PLAYER_ROCK PASS island=" + island.name +
                        " rock=" + target.name + " speed=12");
                    // The camera is placed 13, 7, 13 m off the contact point and looks back at it.
                    camera.transform.SetPositionAndRotation(point +
                        new Vector3(13f, 7f, 13f), Quaternion.LookRotation(
                        point - (point + new Vector3(13f, 7f, 13f))));
                    yield return null;
                    SaveFrame(camera, Path.Combine(directory,
                        island.name + "-RockContact-" + target.name + ".png"));
                }
            }
            body.position = saved;
            body.linearVelocity = Vector3.zero;
            body.useGravity = gravity;
            body.constraints = constraints;
            Physics.SyncTransforms();
            Destroy(probe);
            // Looks for MoonlightLife anywhere under Pinewatch; the fixture below is built beside
            // Pinewatch's shore rock collider.
            var cat = pine.GetComponentInChildren<MoonlightLife>();
            if (!cat)
                throw new InvalidOperationException("Moonlight absent");
            var cabin = pine.Find("Batched Shore Rocks").GetComponent<MeshCollider>();
            var ground = pine.Find("Ground LOD 97").GetComponent<MeshCollider>();
            Vector3 start = default, approach = default;
            bool found = false;
            // Searches for a fixture: for each rock vertex, it tries four horizontal directions at
            // 4 m out. Ground under that point must be above 11 m with normal y at least 0.78, and
            // the spot 0.65 m above it must be free of colliders. A ray back toward the rock must
            // hit it within 6 m. The first match wins. The start point sits 5 mm above the ground,
            // and the approach point stops 1.5 m short of the rock at the start's height.
            foreach (var local in cabin.sharedMesh.vertices)
            {
                var rock = cabin.transform.TransformPoint(local);
                foreach (var direction in new[]
                {
                    Vector3.right, Vector3.left, Vector3.forward, Vector3.back
                })
                {
                    var outside = rock + direction * 4f;
                    if (!ground.Raycast(new Ray(outside + Vector3.up * 8f, Vector3.down),
                        out var dry, 16f) || dry.point.y <= 11f ||
                        dry.normal.y < 0.78f)
                        continue;
                    var candidate = dry.point + Vector3.up * 0.65f;
                    // ~0 checks all layers, and triggers are ignored, so only solid geometry
                    // blocks a candidate.
                    if (Physics.CheckSphere(candidate, 0.2f, ~0,
                        QueryTriggerInteraction.Ignore))
                        continue;
                    if (!cabin.Raycast(new Ray(candidate, -direction), out var hit, 6f))
                        continue;
                    start = dry.point + Vector3.up * 0.005f;
                    approach = hit.point - direction * 1.5f;
                    approach.y = start.y;
                    found = true;
                    break;
                }
                if (found)
                    break;
            }
            if (!found)
                throw new InvalidOperationException("No dry Moonlight rock approach fixture");
            var savedCat = cat.transform.position;
            // Private MoonlightLife fields are written by name. If those fields are renamed,
            // GetField returns null and this fixture throws.
            var flags = System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic;
            var points = typeof(MoonlightLife).GetField("patrolPoints", flags);
            var original = points.GetValue(cat);
            // Replaces the patrol list with one point, converted into Pinewatch local space, and
            // selects index 0.
            points.SetValue(cat, new[] { pine.InverseTransformPoint(approach) });
            typeof(MoonlightLife).GetField("target", flags).SetValue(cat, 0);
            // Sets nextChoice 100 seconds after the current time, well beyond the 5-second run
            // window.
            typeof(MoonlightLife).GetField("nextChoice", flags).SetValue(
                cat, Time.time + 100f);
            cat.transform.position = start;
            Physics.SyncTransforms();
            int samples = 0;
            float travelled = cat.DistanceTravelled;
            // DistanceTravelled is sampled before running is set, so the later difference counts
            // only movement made during this fixture.
            typeof(MoonlightLife).GetField("running", flags).SetValue(cat, true);
            float finish = Time.time + 5f;
            // For 5 seconds of game time, a 0.15 m sphere at the same 0.65 m height used to choose
            // the candidate must never overlap a solid collider. The sample count is reported in
            // the PASS line.
            while (Time.time < finish)
            {
                if (Physics.CheckSphere(cat.transform.position + Vector3.up * 0.65f, 0.15f,
                    ~0, QueryTriggerInteraction.Ignore))
                    throw new InvalidOperationException("Moonlight entered a solid rock");
                samples++;
                yield return null;
            }
            camera.transform.position = start + new Vector3(9f, 5f, 9f);
            camera.transform.LookAt(cat.transform.position);
            SaveFrame(camera, Path.Combine(directory, "Moonlight-RockAvoidance.png"));
            // Moonlight must cover at least 0.25 m, so a cat that stood still cannot pass the
            // avoidance check.
            if (cat.DistanceTravelled - travelled < 0.25f)
                throw new InvalidOperationException(
                    "Moonlight rock fixture did not exercise movement");
            // The original patrol points and position are put back, and the target index is set to
            // -1.
            points.SetValue(cat, original);
            typeof(MoonlightLife).GetField("target", flags).SetValue(cat, -1);
            cat.transform.position = savedCat;
            UnityEngine.Debug.Log("MOONLIGHT_ROCK_AVOIDANCE PASS samples=" + samples +
                " travel=" + (cat.DistanceTravelled - travelled).ToString("F2") + "m actualMovement=True");
        }

        /// <summary>
        /// Legacy oasis pond check, run only when the caldera is not the dry variant. It holds the
        /// player frozen high above the guppy school while the fish are sampled against the pond
        /// bounds and bed. It then places the player near each frog's bank, waits for the frog to
        /// enter the water, moves the player away and waits for the frog to return.
        /// </summary>
        static IEnumerator TestOasisWildlife(Rigidbody body, Transform detail,
            Camera camera, string directory)
        {
            var life = detail.Find("Oasis Swimming Hole/Pond Wildlife");
            if (!life)
                throw new InvalidOperationException("Oasis wildlife missing");
            var frogs = life.GetComponentsInChildren<DradeRa.Habitats.FrogBankMotion>();
            var fish = life.GetComponentsInChildren<FishAlive.FishMotion>();
            // The population is exact: three frogs and six fish.
            if (frogs.Length != 3 || fish.Length != 6)
                throw new InvalidOperationException("Wrong pond population");
            var school = life.Find("Freshwater Guppy School");
            // The first MeshCollider under the detail root is used as the pond bed for the
            // clearance rays.
            var ground = detail.GetComponentInChildren<MeshCollider>();
            var starts = fish.Select(f => f.transform.position).ToArray();
            var saved = body.position;
            var constraints = body.constraints;
            // FreezeAll keeps the player parked 20 m above the school while sampling, and the
            // original constraints are restored at the end.
            body.constraints = RigidbodyConstraints.FreezeAll;
            body.position = school.position + Vector3.up * 20f;
            Physics.SyncTransforms();
            camera.transform.SetPositionAndRotation(school.position + new Vector3(8f, 7f, -12f),
                Quaternion.LookRotation(new Vector3(-8f, -7f, 12f)));
            // Takes 100 samples 0.1 s apart in scaled time, about 10 s. Each guppy must stay
            // within 4.05 m of the school horizontally and 0.5 m vertically, below world y 19.85,
            // and at least 0.3 m above the bed.
            for (int sample = 0; sample < 100; sample++)
            {
                foreach (var guppy in fish)
                {
                    var p = guppy.transform.position;
                    var local = p - school.position;
                    if (Mathf.Abs(local.x) > 4.05f || Mathf.Abs(local.z) > 4.05f ||
                        p.y > 19.85f || Mathf.Abs(local.y) > .5f)
                        throw new InvalidOperationException("Guppy escaped pond swim bounds");
                    if (!ground.Raycast(new Ray(p + Vector3.up * 20f, Vector3.down),
                        out var bed, 50f) || p.y - bed.point.y < .3f)
                        throw new InvalidOperationException("Guppy intersects pond bed");
                }
                yield return new WaitForSeconds(.1f);
            }
            // starts is index-aligned with fish. At least one guppy must end more than 0.3 m from
            // where it began.
            if (!fish.Where((f, i) => Vector3.Distance(f.transform.position,
                starts[i]) > .3f).Any())
                throw new InvalidOperationException("Fish did not swim");
            SaveFrame(camera, Path.Combine(directory, "Oasis-Wildlife.png"));
            foreach (var frog in frogs)
            {
                // The direction is horizontal, from the school out to the frog. The player is
                // placed 2.8 m past the frog on that line and 0.5 m up.
                var bank = frog.transform.position;
                var direction = bank - school.position;
                direction.y = 0f;
                direction.Normalize();
                body.position = bank + direction * 2.8f + Vector3.up * .5f;
                Physics.SyncTransforms();
                camera.transform.SetPositionAndRotation(bank + new Vector3(2f, 1.5f, -2f),
                    Quaternion.LookRotation(new Vector3(-2f, -1.3f, 2f)));
                // Waits up to 5 real seconds for the frog to report being in water.
                float entered = Time.realtimeSinceStartup + 5f;
                while (!frog.IsInWater && Time.realtimeSinceStartup < entered)
                    yield return null;
                if (!frog.IsInWater)
                    throw new InvalidOperationException("Frog failed to hop into local pond: " +
                        frog.name);
                SaveFrame(camera, Path.Combine(directory, frog.name + "-Swimming.png"));

                // Moving the player back above the school comes before the return wait. The frog
                // then has 10 real seconds to leave the water and stop hopping, and must end
                // within 0.6 m of its recorded bank position.
                body.position = school.position + Vector3.up * 20f;
                Physics.SyncTransforms();
                float returned = Time.realtimeSinceStartup + 10f;
                while ((frog.IsInWater || frog.IsHopping) && Time.realtimeSinceStartup < returned)
                    yield return null;
                if (frog.IsInWater || frog.IsHopping ||
                    Vector3.Distance(frog.transform.position, bank) > .6f)
                    throw new InvalidOperationException("Frog failed to return to its bank: " +
                        frog.name);
                SaveFrame(camera, Path.Combine(directory, frog.name + "-Bank.png"));
            }
            // Restores the player's position and constraints, zeroes its velocity and syncs
            // transforms.
            body.position = saved;
            body.constraints = constraints;
            body.linearVelocity = Vector3.zero;
            Physics.SyncTransforms();
            UnityEngine.Debug.Log("EMBERREACH_WILDLIFE_RUNTIME PASS frogs=3 " +
                "hopAndReturn=True fish=6 swimming=True pondAndBedContainment=True");
        }

        /// <summary>
        /// Runs before the first scene loads and exits unless the flag is on the command line.
        /// BeginIsolatedContractTest is called with the test name before the review object exists.
        /// DontDestroyOnLoad keeps the object alive through the single-mode scene load in Capture.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            if (!System.Environment.GetCommandLineArgs().Contains(Argument))
                return;
            DradeRaSave.BeginIsolatedContractTest("OffshoreIslands");
            var review = new GameObject("Offshore Island Review");
            DontDestroyOnLoad(review);
            review.AddComponent<OffshoreIslandReview>();
        }

        /// <summary>
        /// Acts as a trampoline for Capture. C# forbids yield return inside a try block that has a
        /// catch, so only MoveNext and Current are read inside the try; the yield happens outside
        /// it. A failure at any nesting depth is therefore logged, written to Failure.txt, and ends
        /// the process with exit code 1.
        /// </summary>
        IEnumerator Start()
        {
            var arguments = System.Environment.GetCommandLineArgs();
            string directory = arguments[Array.IndexOf(arguments, Argument) + 1];
            Directory.CreateDirectory(directory);
            // Keeps frames and coroutines advancing when the player window loses focus.
            Application.runInBackground = true;
            var routines = new Stack<IEnumerator>();
            routines.Push(Capture(directory));
            while (routines.Count > 0)
            {
                bool next;
                object current = null;
                try
                {
                    next = routines.Peek().MoveNext();
                    if (next)
                        current = routines.Peek().Current;
                }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogException(exception);
                    File.WriteAllText(Path.Combine(directory, "Failure.txt"),
                        exception.ToString());
                    Application.Quit(1);
                    yield break;
                }
                // A finished routine is popped and disposed if it is disposable. Its parent
                // resumes on the next loop pass within the same frame.
                if (!next)
                {
                    (routines.Pop() as IDisposable)?.Dispose();
                    continue;
                }
                // Any yielded IEnumerator is pushed and started immediately.
                // WaitForSecondsRealtime is a CustomYieldInstruction, which implements
                // IEnumerator, so it is stepped here once per frame until it stops waiting. Null,
                // WaitForSeconds, WaitForFixedUpdate, WaitForEndOfFrame and AsyncOperation are
                // handed to Unity.
                if (current is IEnumerator nested)
                    routines.Push(nested);
                else
                    yield return current;
            }
            // Reached only after Capture and every nested routine finish without throwing.
            Application.Quit(0);
        }

        /// <summary>
        /// Reports the dry caldera variant: true only when the root carries a
        /// GeneratedEnvironmentObject whose generatorVersion equals one of the two accepted
        /// strings. A null root or a missing component gives false.
        /// </summary>
        static bool DryCaldera(Transform root)
        {
            if (!root)
                return false;
            var generated = root.GetComponent<GeneratedEnvironmentObject>()?.generatorVersion;
            return generated == "emberreach-dry-caldera-v1" ||
                generated == "emberreach-landscape-lab-v2";
        }

        /// <summary>
        /// Checks that each lava surface's collider is a closed volume. The collider mesh is either
        /// the visual mesh itself, or twice its vertex count, with top-layer vertices first and the
        /// matching lower-layer vertex at index + vertexCount. Every edge must be shared by exactly
        /// two triangles. Sampled upward visual triangles must be hit both from just above the top
        /// and from just below the underside.
        /// </summary>
        static void VerifyLavaCollision(Transform root)
        {
            if (!root)
                throw new InvalidOperationException("Lava collision root missing");
            foreach (var name in LavaNames)
            {
                var child = root.Find(name);
                var collider = child?.GetComponent<MeshCollider>();
                if (!collider || !collider.enabled || collider.isTrigger || !collider.sharedMesh)
                    throw new InvalidOperationException("Lava collision missing: " + name);
                var mesh = collider.sharedMesh;
                var vertices = mesh.vertices;
                var visual = collider.GetComponent<MeshFilter>().sharedMesh;
                bool collisionAlsoVisible = ReferenceEquals(visual, mesh);
                // The collider vertex count must always be even. When the collider mesh differs
                // from the visual mesh, 500 visual vertices require exactly 1000 collider
                // vertices.
                if (vertices.Length % 2 != 0 || (!collisionAlsoVisible &&
                    vertices.Length != visual.vertexCount * 2))
                    throw new InvalidOperationException("Lava collider volume layout is invalid: " +
                        name);
                // Edge keys are ordered, so (7, 3) and (3, 7) count as the same edge. Edges are
                // counted by index, so split vertices along a seam show up as edges with count 1
                // and fail the closed-volume check.
                var edges = new System.Collections.Generic.Dictionary<(int, int), int>();
                void Edge(int a, int b)
                {
                    var key = a < b ? (a, b) : (b, a);
                    edges.TryGetValue(key, out int count);
                    edges[key] = count + 1;
                }
                var triangles = mesh.triangles;
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    Edge(triangles[i], triangles[i + 1]);
                    Edge(triangles[i + 1], triangles[i + 2]);
                    Edge(triangles[i + 2], triangles[i]);
                }
                if (edges.Values.Any(count => count != 2))
                    throw new InvalidOperationException("Lava volume has an open/nonmanifold edge: " +
                        name);
                var indices = collider.GetComponent<MeshFilter>().sharedMesh.triangles;
                int sampled = 0;
                // The step is the index count divided by 30 and rounded down to a multiple of 3,
                // with a minimum of 3, giving about 30 samples. For 9000 indices the step is 300,
                // one triangle in every 100. For 60 indices it is 3, so all 20 triangles are
                // checked.
                for (int i = 0; i < indices.Length;
                    i += Mathf.Max(3, indices.Length / 30 / 3 * 3))
                {
                    // Indices come from the visual mesh, but positions come from the collider
                    // vertices. Triangles that use a lower-half index are skipped, and the normal
                    // is computed in local space.
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    int vertexCount = vertices.Length / 2;
                    if (a >= vertexCount || b >= vertexCount || c >= vertexCount)
                        continue;
                    var normal = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a])
                        .normalized;
                    if (normal.y < 0.3f)
                        continue;
                    var top = collider.transform.TransformPoint((vertices[a] + vertices[b] + vertices[c]) / 3f);
                    // The underside centroid uses the same three indices shifted by vertexCount,
                    // which relies on the top-then-lower vertex layout checked above.
                    var lower = collider.transform.TransformPoint((vertices[a + vertexCount] +
                        vertices[b + vertexCount] + vertices[c + vertexCount]) / 3f);
                    // Each ray starts 0.25 m outside the surface and may travel 0.5 m, so the
                    // surface must lie within 0.25 m of the sampled centroid.
                    if (!collider.Raycast(new Ray(top + Vector3.up * .25f, Vector3.down),
                        out _, .5f) || !collider.Raycast(
                        new Ray(lower - Vector3.up * .25f, Vector3.up), out _, .5f))
                        throw new InvalidOperationException("Lava top/underside collision failed: " +
                            name);
                    sampled++;
                }
                // Fewer than three usable samples fails, so a mesh with too few upward faces
                // cannot pass silently.
                if (sampled < 3)
                    throw new InvalidOperationException("Lava collision sampling failed: " + name);
            }
        }

        /// <summary>
        /// Drives the player at 12 m/s into each lava surface, with the same save, freeze and probe
        /// steps as the rock test. The target is the upward visual triangle nearest the mesh
        /// centre, and each surface gets 2 real seconds to register contact.
        /// </summary>
        static IEnumerator TestPlayerLavaContacts(WowDragonController player,
            Rigidbody body, Transform root)
        {
            var saved = body.position;
            var rotation = body.rotation;
            bool gravity = body.useGravity;
            var constraints = body.constraints;
            var probe = body.gameObject.AddComponent<LavaContactProbe>();
            var playerCollider = body.GetComponentsInChildren<Collider>()
                .First(c => !c.isTrigger && c.enabled);
            body.useGravity = false;
            body.constraints = RigidbodyConstraints.FreezePositionX |
                RigidbodyConstraints.FreezePositionZ |
                RigidbodyConstraints.FreezeRotation;
            foreach (var name in LavaNames)
            {
                var collider = root.Find(name).GetComponent<MeshCollider>();
                var mesh = collider.GetComponent<MeshFilter>().sharedMesh;
                var vertices = mesh.vertices;
                var triangles = mesh.triangles;
                float bestScore = float.MaxValue;
                var bestPoint = default(Vector3);
                var bestNormal = default(Vector3);
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    var a = vertices[triangles[i]];
                    var b = vertices[triangles[i + 1]];
                    var c = vertices[triangles[i + 2]];
                    var normal = Vector3.Cross(b - a, c - a).normalized;
                    // Only faces with local normal y at least 0.65, about 49° from up, are used as
                    // landing candidates.
                    if (normal.y < .65f)
                        continue;
                    var local = (a + b + c) / 3f;
                    // The score is the squared local-space distance from the triangle centroid to
                    // the mesh bounds centre, so the most central upward face wins.
                    float score = (local - mesh.bounds.center).sqrMagnitude;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestPoint = collider.transform.TransformPoint(local);
                        bestNormal = collider.transform.TransformDirection(normal);
                    }
                }
                // The score stays at MaxValue only if no triangle passed the normal filter.
                if (bestScore == float.MaxValue)
                    throw new InvalidOperationException("No lava landing test surface: " + name);
                var localCentre = playerCollider.bounds.center - body.position;
                body.position = bestPoint + bestNormal *
                    (playerCollider.bounds.extents.magnitude + 1.5f) - localCentre;
                body.linearVelocity = Vector3.zero;
                Physics.SyncTransforms();
                probe.Target = collider;
                probe.Touched = false;
                float finish = Time.realtimeSinceStartup + 2f;
                while (!probe.Touched && Time.realtimeSinceStartup < finish)
                {
                    body.linearVelocity = -bestNormal * 12f;
                    yield return new WaitForFixedUpdate();
                }
                body.linearVelocity = Vector3.zero;
                // As with the rocks, contact must be reported and the collider centre must not end
                // more than 0.15 m behind the surface plane.
                if (!probe.Touched || Vector3.Dot(playerCollider.bounds.center - bestPoint,
                    bestNormal) < -.15f)
                    throw new InvalidOperationException("Player passed through lava collision: " + name);
                UnityEngine.Debug.Log("EMBERREACH_PLAYER_CONTACT PASS surface=" + name + " speed=12");
            }
            // Restores the saved position, rotation, gravity and constraints, then removes the
            // probe.
            body.position = saved;
            body.rotation = rotation;
            body.linearVelocity = Vector3.zero;
            body.useGravity = gravity;
            body.constraints = constraints;
            Physics.SyncTransforms();
            Destroy(probe);
        }

        /// <summary>
        /// Main review sequence. It loads the gameplay scene if needed, silences gameplay
        /// behaviours and UI, and checks island collision, the ocean crossing and volcano streaming
        /// hysteresis. It then runs the caldera, lava, rock and Moonlight checks, captures 20
        /// scripted views and 7 seabed views with haze checks, and runs the wildlife test. The
        /// summary goes to the log and Result.txt.
        /// </summary>
        static IEnumerator Capture(string directory)
        {
            var active = SceneManager.GetActiveScene();
            if (active.name != "CartoonDargonVerySmall")
                yield return SceneManager.LoadSceneAsync("CartoonDargonVerySmall",
                    LoadSceneMode.Single);
            // Waits up to 60 real seconds for the ocean scene, a main camera and an active
            // day-night controller. Only a missing ocean fails straight away; a missing camera
            // throws just below.
            float deadline = Time.realtimeSinceStartup + 60f;
            while ((!SceneManager.GetSceneByName("ShippingOcean").isLoaded ||
                Camera.main == null || FantasyDayNightController.Active == null) &&
                Time.realtimeSinceStartup < deadline)
                yield return null;
            if (!SceneManager.GetSceneByName("ShippingOcean").isLoaded)
                throw new InvalidOperationException("Ocean failed to load");
            var camera = Camera.main ??
                throw new InvalidOperationException("Main camera missing");
            // The far clip must be at least 2200, and the value is reported in the final result.
            float authoredFarClip = camera.farClipPlane;
            if (authoredFarClip < 2200f)
                throw new InvalidOperationException("Gameplay camera cannot see volcanic island");
            // Turns off behaviours with these two type names, every canvas, every dragon
            // controller and every camera script except URP's camera data, so only this routine
            // moves the camera.
            foreach (var behaviour in UnityEngine.Object.FindObjectsByType<MonoBehaviour>())
                if (behaviour.GetType().Name == "MissionTimelineController" ||
                    behaviour.GetType().Name == "DradeRaplayHud")
                {
                    behaviour.StopAllCoroutines();
                    behaviour.enabled = false;
                }
            foreach (var canvas in UnityEngine.Object.FindObjectsByType<Canvas>())
                canvas.enabled = false;
            foreach (var dragon in UnityEngine.Object.FindObjectsByType<WowDragonController>())
                dragon.enabled = false;
            foreach (var behaviour in camera.GetComponents<MonoBehaviour>())
                if (!(behaviour is UniversalAdditionalCameraData))
                    behaviour.enabled = false;
            // Unparents the camera while keeping its world pose, so later position changes are not
            // affected by a former parent.
            camera.transform.SetParent(null, true);
            camera.fieldOfView = 60f;
            Time.timeScale = 1f;
            var root = GameObject.Find("Generated/Shoreline/Haven Offshore Islands")?.transform
                ?? throw new InvalidOperationException("Islands missing");
            var pine = root.Find("Pinewatch");
            var birch = root.Find("Birchrest");
            var volcano = root.Find("Emberreach");
            if (!pine || !birch || !volcano)
                throw new InvalidOperationException("Missing island");
            Physics.SyncTransforms();
            var cabin = birch.Find("Cabin and Garden/Whispering Timber Cabin") ??
                throw new InvalidOperationException("Cabin missing");
            var cabinCollider = cabin.GetComponentInChildren<MeshCollider>();
            if (!cabinCollider ||
                !cabinCollider.Raycast(new Ray(cabin.position + Vector3.up * 80f,
                Vector3.down), out var cabinHit, 100f))
                throw new InvalidOperationException("Cabin collision missing");
            var dry = birch.Find("Ground LOD 97").GetComponent<MeshCollider>();
            // Five lawn points around the Birchrest cabin, each probed from 80 m up, must hit
            // ground at 13.25 m or higher.
            foreach (var sample in new[]
                { new Vector3(16f, 80f, -78f), new Vector3(-16f, 80f, -78f),
                  new Vector3(0f, 80f, -95f), new Vector3(0f, 80f, -61f),
                  new Vector3(0f, 80f, -47f) })
            {
                if (!dry.Raycast(new Ray(birch.position + sample, Vector3.down), out var hit, 100f) ||
                    hit.point.y < 13.25f)
                    throw new InvalidOperationException("Cabin extension is not dry and connected");
            }
            // Every direct child of the islands root must have a landing surface under its origin,
            // using a TerrainCollider if present or else the first MeshCollider. The ray starts
            // 180 m up and travels 220 m.
            foreach (Transform island in root)
            {
                var landing = (Collider)island.GetComponentInChildren<TerrainCollider>() ??
                    island.GetComponentInChildren<MeshCollider>();
                if (!landing || !landing.Raycast(new Ray(island.position + Vector3.up * 180f,
                    Vector3.down), out cabinHit, 220f))
                    throw new InvalidOperationException("Island landing collision failed: " +
                        island.name);
            }
            // Picks the first water surface that has a dynamic surface and a collider wider than
            // 5000 m in x; First throws if none matches.
            var water = UnityEngine.Object.FindObjectsByType<LocalWaterSurface>()
                .First(w => w.DynamicSurface != null && w.GetComponent<Collider>().bounds.size.x > 5000f);
            // Takes 21 samples (i from 0 to 20) on the line from the shore toward the volcano,
            // where i = 10 is the midpoint. Each must return a finite surface height and lie
            // inside the water collider bounds.
            for (int i = 0; i <= 20; i++)
            {
                var sample = Vector3.Lerp(new Vector3(-450f, 10f, -80f), volcano.position + Vector3.up * 10f, i / 20f);
                if (!water.TryGetSurfaceY(sample, out float y) ||
                    !float.IsFinite(y) ||
                    !water.GetComponent<Collider>().bounds.Contains(sample))
                    throw new InvalidOperationException("Crossing has no valid swimming water");
            }
            var streamer = volcano.GetComponent<EmberreachSceneStreamer>() ??
                throw new InvalidOperationException("Volcano streaming missing");
            VerifyLavaCollision(volcano.Find("Distant Exterior"));
            // Each step moves the camera 50 m up and a set distance along +x from the volcano.
            // True expects detail loaded with the proxy hidden; false expects the reverse. The
            // order 600, 740, 920, 550 checks that detail stays loaded at 740, unloads at 920 and
            // reloads at 550.
            var steps = new[] { (600f, true), (740f, true), (920f, false), (550f, true) };
            foreach (var step in steps)
            {
                camera.transform.position = volcano.position + new Vector3(step.Item1, 50f, 0f);
                float streamDeadline = Time.realtimeSinceStartup + 45f;
                // Each step waits one real second before polling, all within a 45-second deadline
                // set just before it.
                yield return new WaitForSecondsRealtime(1f);
                while ((streamer.DetailLoaded != step.Item2 ||
                    streamer.ProxyVisible == step.Item2) &&
                    Time.realtimeSinceStartup < streamDeadline)
                    yield return null;
                if (streamer.DetailLoaded != step.Item2 ||
                    streamer.ProxyVisible == step.Item2)
                    throw new InvalidOperationException("Volcano streaming/hysteresis failed at " +
                        step.Item1);
            }
            // Single throws unless the Emberreach scene has exactly one root named Generated. The
            // detail root is looked up after the 550 step has reloaded it.
            var proximity = SceneManager.GetSceneByName("Emberreach").GetRootGameObjects()
                .Single(g => g.name == "Generated").transform
                .Find("Volcanic/Emberreach Detail");
            bool dryCaldera = DryCaldera(proximity);
            var player = UnityEngine.Object.FindObjectsByType<WowDragonController>().First();
            var body = player.GetComponent<Rigidbody>();
            var day = FantasyDayNightController.Active;
            // In the dry variant, the terrain collider must share the terrain's data, no water
            // surfaces may exist even inactive, and the oasis and basalt outcrops must be gone.
            if (dryCaldera)
            {
                var ground = proximity.GetComponentInChildren<Terrain>();
                if (!ground || ground.GetComponent<TerrainCollider>().terrainData != ground.terrainData ||
                    proximity.GetComponentsInChildren<LocalWaterSurface>(true).Length != 0 ||
                    proximity.Find("Oasis Swimming Hole") ||
                    proximity.Find("Basalt Outcrops"))
                    throw new InvalidOperationException(
                        "Approved dry caldera has lost native ground or retained retired freshwater/pillars.");
                UnityEngine.Debug.Log("EMBERREACH_DRY_RUNTIME PASS nativeTerrain=true freshwater=0 basaltPillars=0");
            }
            else
            {
                var pool = proximity.Find("Oasis Swimming Hole/Freshwater Swimming Volume")?.gameObject;
                if (!pool || !pool.CompareTag("Water") || !pool.GetComponent<Collider>().isTrigger)
                    throw new InvalidOperationException("Oasis swimming trigger missing");
                // In the legacy variant, the pool trigger must be tagged Water, and its surface
                // height at the pool origin must be 20.5 within 1 cm.
                if (!pool.GetComponent<LocalWaterSurface>().TryGetSurfaceY(pool.transform.position,
                    out float expectedSurface) || Mathf.Abs(expectedSurface - 20.5f) > .01f)
                    throw new InvalidOperationException("Oasis swimming height incorrect");
                var savedPosition = player.transform.position;
                body.position = pool.transform.position + Vector3.up * .5f;
                body.linearVelocity = Vector3.zero;
                Physics.SyncTransforms();
                // The player controller is enabled only for this swim wait, up to 8 real seconds,
                // and is disabled again before the result is checked.
                player.enabled = true;
                float swimDeadline = Time.realtimeSinceStartup + 8f;
                while ((!player.IsSwimming || Mathf.Abs(player.waterSurfaceY - expectedSurface) > .05f) &&
                    Time.realtimeSinceStartup < swimDeadline)
                    yield return null;
                bool swam = player.IsSwimming && Mathf.Abs(player.waterSurfaceY - expectedSurface) < .05f;
                player.enabled = false;
                body.position = savedPosition;
                body.linearVelocity = Vector3.zero;
                Physics.SyncTransforms();
                if (!swam)
                    throw new InvalidOperationException("Player failed to swim in freshwater oasis");
                // The oasis test is stepped by hand and its yields are forwarded, so its
                // exceptions surface through Capture's MoveNext into Start.
                var wildlifeTest = TestOasisWildlife(body, proximity, camera, directory);
                while (wildlifeTest.MoveNext())
                    yield return wildlifeTest.Current;
            }
            // The detail lava is checked here; the distant exterior lava was checked before the
            // streaming steps.
            VerifyLavaCollision(proximity);
            var collisionTest = TestPlayerLavaContacts(player, body, proximity);
            while (collisionTest.MoveNext())
                yield return collisionTest.Current;
            var rockTest = TestIslandRockContacts(player, body, pine, birch, proximity, camera, directory);
            while (rockTest.MoveNext())
                yield return rockTest.Current;
            UnityEngine.Debug.Log("EMBERREACH_RUNTIME PASS load=True hysteresis=True unload=True " +
                "reload=True dryCaldera=" + dryCaldera + " legacyFreshwater=" + (!dryCaldera));
            // In the dry variant, the camera goes back within 550 m to wait for the detail to load
            // again. The detail root is then looked up from the scene again so the terrain
            // sampling below uses the loaded instance.
            if (dryCaldera)
            {
                camera.transform.position = volcano.position + new Vector3(550f, 80f, 0f);
                float streamDeadline = Time.realtimeSinceStartup + 45f;
                while (!streamer.DetailLoaded && Time.realtimeSinceStartup < streamDeadline)
                    yield return null;
                if (!streamer.DetailLoaded)
                    throw new InvalidOperationException(
                        "Dry caldera did not reload after near-island contact checks.");
                proximity = SceneManager.GetSceneByName("Emberreach").GetRootGameObjects()
                    .Single(g => g.name == "Generated").transform
                    .Find("Volcanic/Emberreach Detail");
            }
            day = FantasyDayNightController.Active;
            day.SetTimeOfDay(11f);
            // positions, targets and names are parallel arrays of 20 entries. For the dry variant,
            // entries 5 and 13 to 19 are replaced below.
            var positions = new[] { new Vector3(-420, 17, -90), new Vector3(-450, 70, -90),
                pine.position + new Vector3(135, 55, 95), pine.position + new Vector3(95, 12, 0),
                birch.position + new Vector3(150, 65, 80), volcano.position + new Vector3(330, 170, 170),
                new Vector3(-1100, 12, -90), pine.position + new Vector3(130, 35, 50),
                pine.position + new Vector3(130, 35, 50), birch.position + new Vector3(44, 35, -114),
                birch.position + new Vector3(31, 19, -78), birch.position + new Vector3(44, 35, -114),
                birch.position + new Vector3(44, 35, -114), volcano.position + new Vector3(385, 280, -370),
                volcano.position + new Vector3(148, 49, -147), volcano.position + new Vector3(180, 95, 180),
                volcano.position + new Vector3(148, 49, -147), volcano.position + new Vector3(148, 49, -147),
                volcano.position + new Vector3(123, 24, -127), volcano.position + new Vector3(66, 35, -101) };
            var targets = new[] { new Vector3(-1200, 22, -100), new Vector3(-1250, 24, -100),
                pine.position + Vector3.up * 15, pine.position + Vector3.up * 16, birch.position + Vector3.up * 18,
                volcano.position + Vector3.up * 36, volcano.position + Vector3.up * 30,
                pine.position + Vector3.up * 15, pine.position + Vector3.up * 15,
                cabin.position + Vector3.up * 4, cabin.position + Vector3.up * 4,
                cabin.position + Vector3.up * 4, cabin.position + Vector3.up * 4,
                volcano.position + new Vector3(0, 25, 0), volcano.position + new Vector3(93, 23, -96),
                volcano.position + new Vector3(45, 50, 65), volcano.position + new Vector3(93, 23, -96),
                volcano.position + new Vector3(93, 23, -96), volcano.position + new Vector3(88, 24, -87),
                volcano.position + new Vector3(83, 26, -86) };
            var names = new[] { "HavenShore", "HavenFlight", "PinewatchApproach", "PinewatchSwimming",
                "BirchrestApproach", "VolcanoCrater", "VolcanoCrossing", "NewMoon", "FullMoon",
                "CabinDay", "CabinEntrance", "CabinNewMoon", "CabinFullMoon",
                "EmberreachOverview", "Oasis", "LavaRiver",
                "OasisNewMoon", "OasisFullMoon", "OasisBeachPlayerHeight", "OasisCascadeClose" };
            if (dryCaldera)
            {
                positions[5] = volcano.position + new Vector3(600, 350, 60);
                targets[5] = volcano.position + new Vector3(-120, 90, 30);
                positions[13] = volcano.position + new Vector3(940, 810, -50);
                targets[13] = volcano.position + new Vector3(-10, 54, 0);
                positions[14] = volcano.position + new Vector3(400, 35, -236);
                targets[14] = volcano.position + new Vector3(180, 31, -180);
                positions[15] = volcano.position + new Vector3(76, 69, 424);
                targets[15] = volcano.position + new Vector3(-120, 98, 208);
                positions[16] = positions[17] = volcano.position + new Vector3(-44, 60, -318);
                targets[16] = targets[17] = volcano.position + new Vector3(-180, 118, 50);
                var ground = proximity.GetComponentInChildren<Terrain>();
                var dryBeach = volcano.position + new Vector3(315, 0, -220);
                // SampleHeight returns height relative to the terrain, so the terrain's world y is
                // added, plus 2.4 m for a player's-eye view.
                dryBeach.y = ground.SampleHeight(dryBeach) + ground.transform.position.y + 2.4f;
                positions[18] = dryBeach;
                targets[18] = volcano.position + new Vector3(260, 40, -200);
                positions[19] = volcano.position + new Vector3(48, 75, 390);
                targets[19] = volcano.position + new Vector3(-80, 95, 260);
                names[14] = "DryCalderaBeach";
                names[16] = "DryPlainNewMoon";
                names[17] = "DryPlainFullMoon";
                names[18] = "BeachPlayerHeight";
                names[19] = "CalderaLavaClose";
            }
            // Indices 7/8, 11/12 and 16/17 set lunar day 0 for new moon or 14 for full moon at
            // midnight. Indices 9, 13 and 18 put the time back to 11, so the views after them are
            // daylight again.
            for (int id = 0; id < positions.Length; id++)
            {
                if (id == 9 || id == 13 || id == 18)
                    day.SetTimeOfDay(11);
                if (id == 16 || id == 17)
                {
                    day.SetLunarDay(id == 16 ? 0 : 14);
                    day.SetTimeOfDay(0);
                }
                if (id == 11 || id == 12)
                {
                    day.SetLunarDay(id == 11 ? 0 : 14);
                    day.SetTimeOfDay(0);
                }
                if (id == 7 || id == 8)
                {
                    day.SetLunarDay(id == 7 ? 0 : 14);
                    day.SetTimeOfDay(0);
                }
                camera.transform.SetPositionAndRotation(positions[id],
                    Quaternion.LookRotation(targets[id] - positions[id]));
                yield return new WaitForSecondsRealtime(2f);
                // Within 650 m horizontally of the volcano, it waits up to 45 s for detail to load
                // with the proxy hidden. Only a failed load is fatal; a proxy that is still
                // visible is not.
                var offset = camera.transform.position - volcano.position;
                offset.y = 0f;
                if (offset.magnitude < 650f)
                {
                    float streamDeadline = Time.realtimeSinceStartup + 45f;
                    while ((!streamer.DetailLoaded || streamer.ProxyVisible) &&
                        Time.realtimeSinceStartup < streamDeadline)
                        yield return null;
                    if (!streamer.DetailLoaded)
                        throw new InvalidOperationException("Detailed destination failed to load");
                    yield return new WaitForSecondsRealtime(1f);
                }
                SaveFrame(camera, Path.Combine(directory, names[id] + ".png"));
                // A native screen capture is also saved for four named views, and in the dry
                // variant for view 5 and every view from 13 on.
                if (names[id] == "HavenFlight" || names[id] == "PinewatchApproach" ||
                    names[id] == "BirchrestApproach" || names[id] == "CabinDay" ||
                    (dryCaldera && (id == 5 || id >= 13)))
                    yield return SaveNativeFrame(Path.Combine(directory, names[id] + "-Native.png"));
                // Two empty frames pass before the next view's lighting and camera changes.
                yield return null;
                yield return null;
            }
            day.SetTimeOfDay(11);
            // The seabed probe arrays are parallel, with 7 entries each; only entry 5 moves in the
            // dry variant.
            var seabedPositions = new[]
            {
                new Vector3(-520, 5, -90), new Vector3(-700, -8, -90),
                pine.position + new Vector3(110, 3, 0), pine.position + new Vector3(-190, -9, 0),
                birch.position + new Vector3(0, -7, -230), volcano.position + new Vector3(360, -7, -100),
                new Vector3(-3000, -13, -90)
            };
            var seabedDirections = new[]
            {
                new Vector3(-1, -.12f, .1f), new Vector3(-1, -.12f, 0), new Vector3(-1, -.12f, .1f),
                new Vector3(1, -.12f, .1f), new Vector3(.15f, -.12f, 1), new Vector3(-1, -.12f, .1f),
                new Vector3(-1, -.15f, .1f)
            };
            var seabedNames = new[] { "HavenUnderwaterShelf", "HavenOuterSeabed",
                "PinewatchUnderwaterShore", "PinewatchDeepShelf", "BirchrestDeepShelf",
                "EmberreachDeepShelf", "OpenOceanSand" };
            if (dryCaldera)
                seabedPositions[5] = volcano.position + new Vector3(470, -6, -215);
            for (int i = 0; i < seabedPositions.Length; i++)
            {
                // Searches all layers while ignoring triggers, from 100 m above the probe down 150
                // m. Seabed lower than -20.1 m counts as a gap.
                if (!Physics.Raycast(seabedPositions[i] + Vector3.up * 100f, Vector3.down,
                    out var bedHit, 150f, ~0, QueryTriggerInteraction.Ignore) ||
                    bedHit.point.y < -20.1f)
                    throw new InvalidOperationException("Continuous seabed collision gap: " + seabedNames[i]);
                var view = seabedPositions[i];
                // The camera sits 3 m above the bed but never above 8 m. A bed at -9 gives a view
                // at -6; a bed at 7.6 gives 8, which is only 0.4 m of clearance, so it throws.
                view.y = Mathf.Min(8f, bedHit.point.y + 3f);
                if (view.y <= bedHit.point.y + .5f)
                    throw new InvalidOperationException("Review camera has no submerged clearance: "
                        + seabedNames[i]);
                camera.transform.SetPositionAndRotation(view,
                    Quaternion.LookRotation(seabedDirections[i]));
                yield return new WaitForSecondsRealtime(3f);
                SaveFrame(camera, Path.Combine(directory, seabedNames[i] + ".png"));
                // After 3 real seconds underwater, the global haze density must read 0.045 within
                // 0.0001.
                if (Mathf.Abs(Shader.GetGlobalFloat("_UnderwaterDistanceDensity") - .045f) > .0001f)
                    throw new InvalidOperationException("Submerged distance haze was not published: "
                        + seabedNames[i]);
                UnityEngine.Debug.Log("SEABED_VIEW " + seabedNames[i] + " camera=" + view.ToString("F2") +
                    " groundY=" + bedHit.point.y.ToString("F2"));
            }
            // Moving the camera 20 m up, above the water, should reset the global haze density;
            // any value over 0.0001 fails.
            camera.transform.position = new Vector3(-700, 20, -90);
            yield return new WaitForSecondsRealtime(2f);
            SaveFrame(camera, Path.Combine(directory, "OceanSurfaceHazeCheck.png"));
            if (Shader.GetGlobalFloat("_UnderwaterDistanceDensity") > .0001f)
                throw new InvalidOperationException("Underwater haze leaked into above-water view");
            day.SetTimeOfDay(11);
            yield return TestIslandWildlife(root, camera, directory);
            // The view count adds 14 to the 20 scripted names, giving 34, and the seabed count of
            // 7 is fixed text.
            string result = "OFFSHORE_RUNTIME PASS islands=3 landingColliders=3 waterSamples=21 farClip=" +
                authoredFarClip + " runtimeOcean=True views=" + (names.Length + 14) +
                " seabedProbes=7 underwaterHaze=True aboveWaterHazeDisabled=True " +
                "lavaPlayerContacts=True rockPlayerContacts=True moonlightRockAvoidance=True " +
                "islandWildlife=True reefFishCaptureRespawn=True " +
                "streamingRoundTrip=True dryCaldera=" + dryCaldera +
                " legacyFreshwater=" + (!dryCaldera) +
                " cabinCollision=True dryLawnSamples=5 newMoon=True fullMoon=True";
            UnityEngine.Debug.Log(result);
            File.WriteAllText(Path.Combine(directory, "Result.txt"), result);
        }

        /// <summary>
        /// Waits for the end of the frame so the captured game view is fully rendered, then pauses
        /// 0.2 real seconds before returning.
        /// </summary>
        static IEnumerator SaveNativeFrame(string path)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(path);
            yield return new WaitForSecondsRealtime(.2f);
        }

        /// <summary>
        /// Renders the camera offscreen at 1600×900, whatever the window size, and writes a PNG.
        /// The finally block restores the camera target and active render texture and frees the
        /// temporary resources even if encoding or writing fails.
        /// </summary>
        static void SaveFrame(Camera camera, string path)
        {
            var target = RenderTexture.GetTemporary(1600, 900, 24, RenderTextureFormat.ARGB32);
            var shot = new Texture2D(1600, 900, TextureFormat.RGB24, false);
            var previousTarget = camera.targetTexture;
            var previousActive = RenderTexture.active;
            try
            {
                camera.targetTexture = target;
                camera.Render();
                // ReadPixels reads from the active render texture, so it must be set before the
                // read.
                RenderTexture.active = target;
                shot.ReadPixels(new Rect(0, 0, 1600, 900), 0, 0);
                shot.Apply(false);
                File.WriteAllBytes(path, shot.EncodeToPNG());
            }
            finally
            {
                camera.targetTexture = previousTarget;
                RenderTexture.active = previousActive;
                Destroy(shot);
                RenderTexture.ReleaseTemporary(target);
            }
        }
    }
}
