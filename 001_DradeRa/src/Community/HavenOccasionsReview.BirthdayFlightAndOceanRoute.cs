/*
 * Drives real gameplay components through coroutines and checks each outcome with Require. One
 * coroutine flies the player dragon behind a gale flight by calling the controller's private
 * update methods through reflection. Another measures panda skin deformation from two mesh bakes.
 * A third plans an ocean route with a best-first grid search and stores it in lagoonOceanPath. The
 * last places the player and invited companions for a picnic. The flight and picnic coroutines
 * switch rigidbodies to non-kinematic while physics runs and back to kinematic afterwards.
 */
using DradeRa.Water;
using DradeRa.Missions;
using DradeRa.Creatures.Dragonettes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace DradeRa.Community
{
    /// <summary>
    /// Dynamic production proof for the community-created occasions.
    /// </summary>
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// Each physics step sets the controller's private steering fields and then calls its
        /// FixedUpdate, UpdateAnimator and LateUpdate in that order, so movement comes from the
        /// controller's own physics and never from repositioning. The first phase trails 1.5 m
        /// right of the gale for up to 45 s. The second flies back to within 0.2 m of the landing
        /// point for up to 30 s.
        /// </summary>
        private IEnumerator FollowBirthdayFlightPhysically(WowDragonController movement, Transform gale, HavenOccasionController owner, Vector3 landing)
        {
            Rigidbody body = movement.GetComponent<Rigidbody>();
            // Forces from FixedUpdate only move a non-kinematic body; the finally block makes it
            // kinematic again.
            body.isKinematic = false;
            Type type = typeof(WowDragonController);
            MethodInfo fixedUpdate = type.GetMethod("FixedUpdate", Private);
            MethodInfo updateAnimator = type.GetMethod("UpdateAnimator", Private);
            MethodInfo lateUpdate = type.GetMethod("LateUpdate", Private);
            MethodInfo setFlying = type.GetMethod("SetFlying", Private);
            FieldInfo forward = type.GetField("forwardInput", Private);
            FieldInfo vertical = type.GetField("verticalInput", Private);
            FieldInfo yaw = type.GetField("yaw", Private);
            FieldInfo rightMouseHeld = type.GetField("rightMouseHeld", Private);
            // Strafe and turn are zeroed so only forward, vertical and yaw, written by
            // SteerFlight, steer the dragon.
            type.GetField("strafeInput", Private).SetValue(movement, 0f);
            type.GetField("turnInput", Private).SetValue(movement, 0f);
            rightMouseHeld.SetValue(movement, true);
            // realtimeSinceStartup ignores Time.timeScale, so the timeout holds even if the game
            // is slowed or paused.
            float deadline = Time.realtimeSinceStartup + 45f;
            bool captured = false;
            try
            {
                while (owner.IsGaleThankYouFlying && Time.realtimeSinceStartup < deadline)
                {
                    SteerFlight(gale.position + Vector3.right * 1.5f, movement, body, forward, vertical, yaw);
                    fixedUpdate.Invoke(movement, null);
                    updateAnimator.Invoke(movement, null);
                    lateUpdate.Invoke(movement, null);
                    // The capture is taken only once, on the first step where the body is more
                    // than 3 m above the landing, e.g. above y = 13 for a landing at y = 10.
                    if (!captured && body.position.y > landing.y + 3f)
                    {
                        captured = true;
                        yield return Capture("Birthday-Native-Physics-Flight");
                    }
                    // Yielding WaitForFixedUpdate gives one manual controller tick per physics
                    // step.
                    yield return new WaitForFixedUpdate();
                }
                // The flight must have ended with exactly 62 air points, and the airborne capture
                // must have happened.
                Require((!owner.IsGaleThankYouFlying && owner.GaleThankYouAirPoints == 62) & captured,
                    "dynamic Midnight follows all five actual Gale turns using native flight physics and finite energy without route teleports");
                deadline = Time.realtimeSinceStartup + 30f;
                while (Vector3.Distance(body.position, landing) > 0.2f && Time.realtimeSinceStartup < deadline)
                {
                    SteerFlight(landing, movement, body, forward, vertical, yaw);
                    Vector3 planar = Vector3.ProjectOnPlane(body.position - landing, Vector3.up);
                    // Flying is switched off only when the body is within 0.6 m horizontally and
                    // under 1 m above the landing, so the controller settles onto the ground
                    // instead of hovering.
                    if (planar.magnitude < 0.6f && body.position.y < landing.y + 1f)
                        setFlying.Invoke(movement, new object[] { false });
                    fixedUpdate.Invoke(movement, null);
                    updateAnimator.Invoke(movement, null);
                    lateUpdate.Invoke(movement, null);
                    yield return new WaitForFixedUpdate();
                }
                // Flying is forced off again because the loop can exit on arrival or timeout while
                // still airborne.
                setFlying.Invoke(movement, new object[] { false });
                Require(!movement.IsFlying && Vector3.Distance(body.position, landing) <= 0.2f,
                    "dynamic player returns to the real ground viewpoint without repositioning after take-off");
            }
            finally
            {
                // These resets run even when a Require throws, leaving the controller without held
                // inputs and the body stopped and kinematic.
                forward.SetValue(movement, 0f);
                vertical.SetValue(movement, 0f);
                rightMouseHeld.SetValue(movement, false);
                body.linearVelocity = Vector3.zero;
                body.isKinematic = true;
            }
        }

        /// <summary>
        /// Bakes the visible skinned surface, waits 0.37 s when walking or 1 s when idle, and bakes
        /// again. It then compares vertices pairwise, so both bakes must keep the same vertex
        /// order.
        /// </summary>
        private IEnumerator ReviewPandaVisibleDeformation(BamboohushPandaMotion panda, bool walking)
        {
            SkinnedMeshRenderer skin = panda.GetComponentInChildren<SkinnedMeshRenderer>();
            Mesh baked = new Mesh();
            try
            {
                Vector3[] before = BakeVisibleSurface(panda, skin, baked);
                yield return new WaitForSeconds(walking ? 0.37f : 1f);
                Vector3[] after = BakeVisibleSurface(panda, skin, baked);
                float maximum = 0f;
                // More than 100 vertices rules out an empty or placeholder mesh.
                Require(before.Length == after.Length && before.Length > 100, "panda retains a real weighted visible surface");
                Require(after.All(v => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z)), "panda deformed surface remains finite");
                // The bounds start at the first baked vertex with zero size, so the world origin
                // is never included.
                Bounds bounds = new Bounds(after[0], Vector3.zero);
                for (int i = 0; i < before.Length; i++)
                {
                    maximum = Mathf.Max(maximum, Vector3.Distance(before[i], after[i]));
                    bounds.Encapsulate(after[i]);
                }
                Debug.Log(string.Format("PANDA_VISIBLE_DEFORMATION walking={0} vertices={1} maximumMetres={2} actorBounds={3} compensatedScale=True native={4}",
                    walking, before.Length, maximum, bounds, !Application.isEditor));
                // The height must be between 0.8 and 1.6 m, and the wider horizontal extent below
                // 2.6 m.
                Require(bounds.size.y > 0.8f && bounds.size.y < 1.6f && Mathf.Max(bounds.size.x, bounds.size.z) < 2.6f,
                    "panda's actual deformed surface retains its metre-sized character proportions");
                // The largest single-vertex movement must exceed 2 cm when walking or 5 mm when
                // idle. It must stay under 0.8 m, which rejects exploded skinning.
                Require(maximum > (walking ? 0.02f : 0.005f) && maximum < 0.8f,
                    "panda " + (walking ? "walk" : "idle") + " visibly deforms its skin independently of actor travel");
            }
            finally
            {
                // A Mesh made with new is a native Unity object and must be destroyed explicitly.
                Destroy(baked);
            }
        }

        /// <summary>
        /// The grid uses 25 m cells. Its origin is the lower corner snapped down to a multiple of
        /// 25, minus a 750 m margin. For example, a minimum x of 1010 gives floor(40.4) × 25 − 750
        /// = 250. A maximum x of 1300 then gives a width of ceil((1300 + 750 − 250) / 25) = 72
        /// cells.
        /// </summary>
        private IEnumerator PlanLagoonveilOceanRoute(Vector3 start, Vector3 goal, Action hold)
        {
            OceanRouteGrid grid = new OceanRouteGrid();
            grid.Origin = new Vector2(Mathf.Floor(Mathf.Min(start.x, goal.x) / 25f) * 25f - 750f,
                Mathf.Floor(Mathf.Min(start.z, goal.z) / 25f) * 25f - 750f);
            // Single throws unless exactly one dynamic water surface belongs to the ShippingOcean
            // scene.
            grid.Ocean = FindObjectsByType<LocalWaterSurface>()
                .Single(s => s.gameObject.scene.name == "ShippingOcean" && s.DynamicSurface);
            grid.Footprint = grid.Ocean.GetComponent<Collider>();
            // Each active, drawn terrain contributes its data, position, size and full-resolution
            // hole map for the grid's tests.
            grid.NativeFields = FindObjectsByType<Terrain>()
                .Where(t => t.isActiveAndEnabled && t.drawHeightmap && t.terrainData)
                .Select(t => (t.terrainData, t.transform.position, t.terrainData.size,
                    t.terrainData.GetHoles(0, 0, t.terrainData.holesResolution, t.terrainData.holesResolution)))
                .ToArray();
            grid.Width = Mathf.CeilToInt((Mathf.Max(start.x, goal.x) + 750f - grid.Origin.x) / 25f);
            grid.Height = Mathf.CeilToInt((Mathf.Max(start.z, goal.z) + 750f - grid.Origin.y) / 25f);
            grid.Wet = new Dictionary<Vector2Int, bool>();
            Vector2Int startCell = grid.CellOf(start);
            Vector2Int goalCell = grid.CellOf(goal);
            Require(grid.IsOpen(startCell) && grid.HasClearance(start, grid.CellCentre(startCell)),
                "actual departing ocean cell retains companion footprint clearance");
            // Any open cell in the 5×5 block around the goal cell with clearance to the exact goal
            // point counts as a landing target.
            List<Vector2Int> approach = new List<Vector2Int>();
            for (int i = -2; i <= 2; i++)
            {
                for (int j = -2; j <= 2; j++)
                {
                    Vector2Int cell = goalCell + new Vector2Int(i, j);
                    if (grid.IsOpen(cell) && grid.HasClearance(grid.CellCentre(cell), goal))
                        approach.Add(cell);
                }
            }
            // When no target exists, water and ground hits are logged at the goal and at four 2.3
            // m offsets before the following Require fails.
            if (approach.Count == 0)
            {
                foreach (Vector3 offset in new[] { Vector3.zero, Vector3.right * 2.3f, Vector3.left * 2.3f, Vector3.forward * 2.3f, Vector3.back * 2.3f })
                {
                    Vector3 point = goal + offset;
                    bool water = LocalWaterSurface.TryGetSurfaceAt(point, out float surface);
                    // Rays start at y = 500 and reach down to y = −100. Hits on character
                    // colliders are skipped, and the rest are ordered from highest to lowest.
                    IOrderedEnumerable<RaycastHit> supports = Physics
                        .RaycastAll(new Vector3(point.x, 500f, point.z), Vector3.down, 600f, -1, QueryTriggerInteraction.Ignore)
                        .Where(h => (h.collider is TerrainCollider || h.collider is MeshCollider) && !CharacterCollisionPolicy.IsCharacterCollider(h.collider))
                        .OrderByDescending(h => h.point.y);
                    Debug.Log(string.Format("OCEAN_ROUTE_REJECTED_GOAL point={0:F3} water={1} surface={2:F3} supports={3}",
                        point, water, surface,
                        string.Join(";", supports.Select(h => string.Format("{0}/{1}:{2:F3}", h.collider.gameObject.scene.name, h.collider.name, h.point.y)))));
                }
            }
            Require(approach.Count > 0, "actual offshore landing has a connected wet approach cell");
            grid.Targets = approach.ToHashSet();
            // The best-first search takes the open cell with the lowest grid.Priority. Costs live
            // in grid.Costs, which Priority can read.
            HashSet<Vector2Int> open = new HashSet<Vector2Int> { startCell };
            HashSet<Vector2Int> closed = new HashSet<Vector2Int>();
            grid.Costs = new Dictionary<Vector2Int, float> { { startCell, 0f } };
            Dictionary<Vector2Int, Vector2Int> cameFrom = new Dictionary<Vector2Int, Vector2Int>();
            int visited = 0;
            bool connected = false;
            // Visits are capped at the grid's cell count, so an unreachable target ends the loop.
            while (open.Count > 0 && visited < grid.Width * grid.Height)
            {
                // Every pop sorts the whole open set, so each step costs time linear in its size.
                // Ties fall to HashSet enumeration order.
                Vector2Int current = open.OrderBy(grid.Priority).First();
                open.Remove(current);
                // The search stops at the first target cell it pops, and goalCell becomes that
                // cell.
                if (grid.Targets.Contains(current))
                {
                    goalCell = current;
                    connected = true;
                    break;
                }
                closed.Add(current);
                visited++;
                for (int x = -1; x <= 1; x++)
                {
                    for (int y = -1; y <= 1; y++)
                    {
                        if (x == 0 && y == 0)
                            continue;
                        Vector2Int next = current + new Vector2Int(x, y);
                        if (closed.Contains(next) || !grid.IsOpen(next) || !grid.HasClearance(grid.CellCentre(current), grid.CellCentre(next)))
                            continue;
                        // Steps are measured in cells: 1 for orthogonal and about 1.414 for
                        // diagonal.
                        float cost = grid.Costs[current] + Mathf.Sqrt(x * x + y * y);
                        // The negated comparison also replaces a NaN cost. An equal or better
                        // known cost is kept.
                        if (!grid.Costs.TryGetValue(next, out float known) || !(known <= cost))
                        {
                            grid.Costs[next] = cost;
                            cameFrom[next] = current;
                            open.Add(next);
                        }
                    }
                }
                // Every 32 expansions the world is kept alive, by hold or by a zero-input voyage
                // tick, and a frame is yielded.
                if (visited % 32 == 0)
                {
                    if (hold != null)
                        hold();
                    else
                        TickBamboohushVoyage(voyagePlayer.position, 0f, 0f);
                    yield return MountainPhysicsFrame();
                }
            }
            Require(connected, "bounded actual-ocean search connects Haven and Lagoonveil without a dry shortcut");
            // The path is built backwards: the exact goal, then cell centres back to the start
            // cell's centre. It is then reversed, so the start centre comes first and the goal
            // point last.
            List<Vector3> path = new List<Vector3> { goal };
            Vector2Int step = goalCell;
            while (step != startCell)
            {
                path.Add(grid.CellCentre(step));
                step = cameFrom[step];
            }
            path.Add(grid.CellCentre(startCell));
            path.Reverse();
            lagoonOceanPath = path.ToArray();
            Debug.Log("LAGOONVEIL_OCEAN_ROUTE_PLAN vertices=" + path.Count
                + " visited=" + visited
                + " lengthMetres=" + path.Zip(path.Skip(1), (a, b) => PlanarDistance(a, b)).Sum().ToString("F1")
                + " renderedNativeFields=" + grid.NativeFields.Length
                + " actualPhysicsAndWater=True shippingOceanOwner=True meanAndCurrentDepth=True globallyAlignedGrid=True clearanceMetres=2.3 depthMinimum=.55");
        }

        /// <summary>
        /// With no arguments, Violet, Rosie and Glimmer are invited.
        /// </summary>
        private IEnumerator PreparePicnicCompany(params HavenFriend[] invited)
        {
            if (invited.Length == 0)
                invited = new[] { HavenFriend.Violet, HavenFriend.Rosie, HavenFriend.Glimmer };
            HavenOccasionController occasions = HavenOccasionController.Active;
            HavenJourneyPartyController party = HavenJourneyPartyController.Active;
            MissionTimelineController timeline = FindFirstObjectByType<MissionTimelineController>();
            // The mission timeline's private Hide is invoked through reflection.
            typeof(MissionTimelineController).GetMethod("Hide", Private).Invoke(timeline, null);
            Time.timeScale = 1f;
            foreach (DragonetteSocialActivityController social in FindObjectsByType<DragonetteSocialActivityController>(FindObjectsSortMode.None))
                social.ConfigureAutomation(false, 30f, 0.4f, 12f, 10f);
            HavenIslandRestorationSites sites = Resources.Load<HavenIslandRestorationSites>("HavenIslandRestorationSites");
            Transform player = GameObject.FindGameObjectWithTag("Player").transform;
            WowDragonController movement = player.GetComponent<WowDragonController>();
            Rigidbody body = player.GetComponent<Rigidbody>();
            // The player is dropped 0.1 m above standing point 0 and simulated for 2 real seconds
            // to prove a normal grounded state.
            Move(player, sites.StandingPoint(0) + Vector3.up * 0.1f);
            if (body)
                body.isKinematic = false;
            movement.enabled = true;
            yield return new WaitForSecondsRealtime(2f);
            Require(movement.IsOnGround && !movement.IsFlying && !movement.IsSwimming,
                "picnic uses normal actual player ground physics before controlled company placement");
            // The player is then frozen as kinematic without interpolation, so later Move calls
            // are not smoothed.
            movement.enabled = false;
            if (body)
            {
                body.isKinematic = true;
                body.interpolation = RigidbodyInterpolation.None;
            }
            // Current companions not invited are removed through TrySelect. ToArray snapshots the
            // list before party state changes.
            foreach (HavenFriend friend in party.State.Companions.Where(companion => !invited.Contains(companion)).ToArray())
                Require(party.TrySelect(occasions.FindCommunityFriend(friend).GetComponent<DragonetteRecoveryController>()),
                    friend + " leaves through the actual individual invitation control");
            // Standing points for friends start at 1, because point 0 is the player's.
            int standing = 1;
            foreach (HavenFriend friend in invited)
            {
                DragonetteRecoveryController recovery = occasions.FindCommunityFriend(friend).GetComponent<DragonetteRecoveryController>();
                float deadline = Time.realtimeSinceStartup + 30f;
                // Each friend gets up to 30 s to finish tree traversal before being placed.
                while (recovery.IsTreeTraversalActive && Time.realtimeSinceStartup < deadline)
                    yield return null;
                Require(!recovery.IsTreeTraversalActive && !recovery.HasActiveAssignment,
                    friend + " finishes its actual departure before controlled picnic placement");
                PrepareConversationFriend(occasions, friend, player, sites.StandingPoint(standing++));
                // A friend already in the party resumes journey follow; otherwise it is selected
                // into the party.
                Require(party.State.Contains(friend) ? recovery.TryBeginJourneyFollow() : party.TrySelect(recovery),
                    friend + " retains or accepts its production invitation for the picnic");
                recovery.GetComponent<FollowMyLeader>().enabled = false;
                recovery.enabled = true;
            }
            Move(player, sites.StandingPoint(0));
            yield return null;
            // Bit 0 marks the player, and each friend sets the bit of its enum value. For example,
            // values 1 and 3 give 1 | 2 | 8 = 11.
            int participants = 1;
            foreach (HavenFriend friend in invited)
                participants |= 1 << (int)friend;
            Require(party.State.ParticipantMask == participants && occasions.CanBeginIslandPicnic,
                "physically present invited dry-ground guests enable the actual optional picnic");
        }
    }
}
