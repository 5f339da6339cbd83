/*
 * Builds a walkable node graph on a grid around a centre point and finds fewest-step routes across
 * it with breadth-first search. DragonettePlayArea samples ground on a circular grid, links
 * neighbouring samples that are level and unobstructed, and then drops cells that cannot be
 * reached from the node nearest the centre. Its static probes (HasRoom, CanTravel, CanSee) share
 * one Blocks filter that ignores character colliders and dragonette bodies. DragonettePlayReview
 * is a coroutine that moves three idle residents onto the single play prop and runs three rounds.
 * Each round must produce the expected game, enough movement and the right tag and hide counts, or
 * it throws.
 */
using System.Collections.Generic;
using System.Linq;
using DradeRa.Missions;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    internal sealed class DragonettePlayArea
    {
        /// <summary>
        /// With Radius 14 and Step 1, samples cover a 29 by 29 grid of one-unit offsets clipped to
        /// a circle of radius 14 units.
        /// </summary>
        private const int Radius = 14; private const float Step = 1f;
        /// <summary>
        /// Maps a grid offset to an index; points and edges are parallel lists that share that same
        /// index.
        /// </summary>
        private readonly Dictionary<Vector2Int, int> cells = new();
        private readonly List<Vector3> points = new();
        private readonly List<List<int>> edges = new();
        public IReadOnlyList<Vector3> Points => points;
        public Vector3 Center { get; }

        public DragonettePlayArea(Vector3 center, DragonetteRecoveryController groundSource)
        {
            Center = center;
            for (int zi = -Radius; zi <= Radius; zi++)
                for (int xi = -Radius; xi <= Radius; xi++)
                {
                    // Keeps the circle: xi=10, zi=10 gives 200 > 196 and is skipped, while xi=14,
                    // zi=0 gives 196 and is kept.
                    if (xi * xi + zi * zi > Radius * Radius) continue;
                    Vector3 sample = center + new Vector3(xi * Step, 0f, zi * Step);
                    // A sample needs ground within 1.4 units of the centre's height and clearance
                    // above it before it becomes a node.
                    if (!groundSource.TryGetActivityGround(sample, out Vector3 ground) ||
                        Mathf.Abs(ground.y - center.y) > 1.4f || !HasRoom(ground)) continue;
                    // The index is read as points.Count before adding, so cells, points and edges
                    // stay aligned.
                    cells.Add(new Vector2Int(xi, zi), points.Count); points.Add(ground); edges.Add(new List<int>());
                }
            // Checking only the right and up neighbours visits each adjacent pair once, and the
            // edge is added in both directions. A link needs a height step under 0.35 and a clear
            // sphere cast.
            foreach (var cell in cells)
                foreach (var offset in new[] { Vector2Int.right, Vector2Int.up })
                    if (cells.TryGetValue(cell.Key + offset, out int other) &&
                        Mathf.Abs(points[cell.Value].y - points[other].y) < 0.35f &&
                        CanTravel(points[cell.Value], points[other]))
                    { edges[cell.Value].Add(other); edges[other].Add(cell.Value); }
            // If no node lies within 2.5 units of the centre with a clear path, cells is emptied,
            // so ReachableNodes yields nothing and TryRoute always fails.
            int seed = Nearest(center);
            if (seed < 0) { cells.Clear(); return; }
            // Flood-fills from the seed. Unreached cells are then removed from cells only; points
            // and edges keep their entries, so indices already handed out stay valid.
            var reachable = new HashSet<int> { seed }; var pending = new Queue<int>(); pending.Enqueue(seed);
            while (pending.Count > 0) foreach (var next in edges[pending.Dequeue()]) if (reachable.Add(next)) pending.Enqueue(next);
            foreach (var stranded in cells.Where(c => !reachable.Contains(c.Value)).ToArray()) cells.Remove(stranded.Key);
        }

        public IEnumerable<int> ReachableNodes => cells.Values;
        public int Nearest(Vector3 position)
        {
            // 6.25 is 2.5 squared, so only nodes nearer than 2.5 units can win; the strict
            // comparison keeps the first of equally near nodes. The method returns -1 when nothing
            // qualifies.
            int result = -1; float best = (6.25f);
            foreach (int index in cells.Values)
            {
                float d = (points[index] - position).sqrMagnitude;
                if (d < best && CanTravel(position, points[index])) { result = index; best = d; }
            }
            return result;
        }

        /// <summary>
        /// Fills result with node positions from the node nearest `from` to the destination. It
        /// uses the fewest edges, not the shortest distance, and `from` itself is not included.
        /// </summary>
        public bool TryRoute(Vector3 from, int destination, List<Vector3> result)
        {
            result.Clear(); int start = Nearest(from);
            // The destination must still be a kept cell; ContainsValue scans every cell.
            if (start < 0 || destination < 0 || !cells.ContainsValue(destination)) return false;
            // previous is both the visited set and the back-link table, and -1 marks the start.
            var previous = new Dictionary<int, int> { [start] = -1 };
            var pending = new Queue<int>(); pending.Enqueue(start);
            // The search stops as soon as the destination has been discovered, not after the whole
            // graph is explored.
            while (pending.Count > 0 && !previous.ContainsKey(destination))
            {
                int index = pending.Dequeue();
                foreach (int next in edges[index]) if (!previous.ContainsKey(next)) { previous.Add(next, index); pending.Enqueue(next); }
            }
            if (!previous.ContainsKey(destination)) return false;
            // Walks the back-links until -1: for start 5 and the path 5→9→12, it adds 12, 9, 5,
            // which the reverse turns into 5, 9, 12.
            for (int? walk = destination; walk.HasValue; walk = previous[walk.Value] >= 0 ? previous[walk.Value] : null) result.Add(points[walk.Value]);
            result.Reverse(); return true;
        }

        /// <summary>
        /// Tests a capsule 0.48 to 0.95 units above the point with radius 0.28. A hit counts only
        /// if its top is more than 0.22 above the point, so low clutter does not block.
        /// </summary>
        public static bool HasRoom(Vector3 point) =>
            !HavenFurnitureObstacle.BlocksTravel(point, point) &&
            !Physics.OverlapCapsule(point + Vector3.up * 0.48f, point + Vector3.up * 0.95f, 0.28f, ~0, QueryTriggerInteraction.Ignore)
                .Any(c => Blocks(c) && c.bounds.max.y > point.y + 0.22f);
        /// <summary>
        /// Sweeps a 0.27 sphere at height 0.55. Terrain and hits topping out within 0.22 of the
        /// lower endpoint are ignored, and a near-zero move passes once the furniture check clears.
        /// </summary>
        public static bool CanTravel(Vector3 a, Vector3 b)
        {
            if (HavenFurnitureObstacle.BlocksTravel(a, b)) return false;
            var motion = b - a; if (motion.sqrMagnitude < 0.001f) return true;
            return !Physics.SphereCastAll(a + Vector3.up * 0.55f, 0.27f, motion.normalized,
                    motion.magnitude, ~0, QueryTriggerInteraction.Ignore)
                .Any(h => Blocks(h.collider) && h.collider is not TerrainCollider && h.collider.bounds.max.y > Mathf.Min(a.y,b.y) + 0.22f);
        }
        /// <summary>
        /// Casts between points 0.65 above each end. Unlike the movement probes, any blocking hit
        /// counts, whatever its height.
        /// </summary>
        public static bool CanSee(Vector3 a, Vector3 b)
        {
            var eyeA = a + Vector3.up * 0.65f; var direction = (b + Vector3.up * 0.65f) - eyeA;
            return !Physics.RaycastAll(eyeA, direction.normalized, direction.magnitude, ~0, QueryTriggerInteraction.Ignore).Any(h => Blocks(h.collider));
        }
        /// <summary>
        /// Missing colliders, character colliders and anything under a DragonetteRecoveryController
        /// never block.
        /// </summary>
        private static bool Blocks(Collider c) => c && !CharacterCollisionPolicy.IsCharacterCollider(c) && c.GetComponentInParent<DragonetteRecoveryController>() == null;
    }

    public static class DragonettePlayReview
    {
        public static System.Collections.IEnumerator Run(string directory, bool capture)
        {
            // Refuses to run unless the save key has the contract-test prefix, because the review
            // rewrites resident state.
            if (!DradeRaSave.Key("DragonPlayReview").StartsWith("DradeRa.ContractTest.", System.StringComparison.Ordinal))
                throw new System.InvalidOperationException("Dragon play review requires an isolated save.");
            System.IO.Directory.CreateDirectory(directory);
            foreach (var fishing in Object.FindObjectsByType<GaleFishingRoutine>()) fishing.enabled = false;
            var all = Object.FindObjectsByType<DragonetteSocialActivityController>();
            // Every social controller is disabled here; only the three chosen players are
            // re-enabled in each round.
            foreach (var p in all) { p.enabled = false; p.ConfigureAutomation(false, (4), (0), (18), (0));
            }
            // Polls once per frame for up to 30 seconds for three residents with no traversal,
            // assignment or expected meal. Lowest RecoveryOrder comes first.
            float readyDeadline = Time.time + 30f;
            DragonetteSocialActivityController[] players;
            do
            {
                players = all.Where(p => !p.GetComponent<DragonetteRecoveryController>().IsTreeTraversalActive &&
                        !p.GetComponent<DragonetteRecoveryController>().HasActiveAssignment && !HavenHouseholdMealService.IsResidentExpectedForMeal(p.GetComponent<DragonetteRecoveryController>()))
                    .OrderBy(p => p.GetComponent<DragonetteRecoveryController>().RecoveryOrder).Take(3).ToArray();
                if (players.Length == 3) break;
                yield return null;
            }
            while (Time.time < readyDeadline);
            if (players.Length != 3) throw new System.InvalidOperationException("Play fixture needs three residents free of traversal and assignments.");
            var prop = Object.FindObjectsByType<HavenActivityProp>().First(p => p.ActivityType == HavenActivityType.Play);
            // Resets the prop's private round counter so the rounds yield Tag, HideAndSeek, then
            // CloseUpMagic, as expected below.
            typeof(HavenActivityProp).GetField("playRound", System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).SetValue(prop, 0);
            foreach (var other in Object.FindObjectsByType<HavenActivityProp>())
                if (other != prop) other.enabled = false;
            var camera = Camera.main; var review = Object.FindFirstObjectByType<ShippingHavenCompositionReview>();
            // Fixes the time at 11 and stops the cycle so lighting stays constant for captures.
            var c=Object.FindFirstObjectByType<DradeRa.Atmosphere.FantasyDayNightController>(); if(c){c.SetTimeOfDay(11f);c.enabled=false;}
            for (int round = 0; round < 3; round++)
            {
                foreach (var p in players)
                {
                    // Player order decides the slot, so each resident starts on its own anchor.
                    int slot = System.Array.IndexOf(players, p);
                    var r = p.GetComponent<DragonetteRecoveryController>(); var brain = p.GetComponent<DragonetteActivityBrain>();
                    var destination = prop.Slots[slot].Anchor.position;
                    r.transform.position = destination; var rb = r.GetComponent<Rigidbody>(); if (rb) rb.position = destination;
                    // After the teleport, the private relocation acceptance, resting state and
                    // full needs are set through reflection; `?.` skips a need field that does not
                    // exist.
                    typeof(DragonetteRecoveryController).GetMethod("AcceptCurrentPositionAsAuthorizedRelocation",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(r,null);
                    typeof(DragonetteRecoveryController).GetField("state",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).SetValue(r,DragonetteRecoveryState.ResidentResting);
                    foreach (var need in new[]{"playNeed","companionshipNeed"})
                        typeof(DragonetteActivityBrain).GetField(need,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)?.SetValue(brain,1f);
                    p.enabled = true;
                }
                // Pushes the teleported transforms into physics so the activity start sees the new
                // positions.
                Physics.SyncTransforms();
                // The coordinator rotates by round: players[0], then [1], then [2].
                var coordinator = players[round % players.Length];
                if (!coordinator.TryStartBestActivity())
                    throw new System.InvalidOperationException("Play review could not start round " + round + " available=" + prop.IsAvailable + " players=" + string.Join(";", players.Select(p => p.name + " canStart=" + p.GetComponent<DragonetteRecoveryController>().CanStartAutonomousActivity + " stage=" + p.GetComponent<DragonetteActivityBrain>().Stage)));
                float deadline=Time.time+100f; bool observed=false,hidden=false,tagged=false,found=false; float distance=0f; var previous=players.Select(p=>p.transform.position).ToArray();
                var expected = round==0?DragonettePlayGame.Tag:round==1?DragonettePlayGame.HideAndSeek:DragonettePlayGame.CloseUpMagic;
                // Polls each frame until the activity ends or 100 seconds pass; only frames in the
                // Performing phase are measured.
                while(coordinator.IsBusy&&Time.time<deadline){ if(coordinator.Phase==DragonetteSocialActivityPhase.Performing){
                        if(coordinator.CurrentPlayGame!=expected)
                            throw new System.InvalidOperationException($"Expected {expected}, got {coordinator.CurrentPlayGame}.");
                        // Adds the per-frame movement of all three players into one total.
                        observed=true; for(int i=0;i<players.Length;i++){distance+=Vector3.Distance(previous[i],players[i].transform.position);previous[i]=players[i].transform.position;}
                        // Each new flag is true only on the frame its event first appears. Hidden
                        // needs everyone but the coordinator, which is two of three.
                        bool newTag=!tagged&&coordinator.CurrentTagCount>0,newHide=!hidden&&coordinator.CurrentHiddenCount==players.Length-1,newFind=!found&&coordinator.CurrentFoundCount>0;
                        tagged|=newTag;hidden|=newHide;found|=newFind;
                        // Frames the camera from an offset of (6, 9, -12) to the players' centroid
                        // raised 0.4.
                        if(capture&&review&&camera){var center2=players.Select(p=>p.transform.position).Aggregate(Vector3.zero,(a,b)=>a+b)/players.Length; review.SetCompassReviewView(camera,center2+new Vector3(6,9,-12),center2+Vector3.up*.4f);
                            // Takes one screenshot per first event after the frame renders, for
                            // example "HideAndSeek-Hidden.png".
                            if(newTag||newHide||newFind){yield return new WaitForEndOfFrame();UnityEngine.ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(directory,expected+"-"+(newTag?"Tag":newHide?"Hidden":"Found")+".png"));}}
                    } yield return null; }
                // Passing needs a performing phase, a finished Completed run and at least 3 units
                // of total movement. Tag also needs a tag, and HideAndSeek needs hiding, finding
                // and a final found count of two; CloseUpMagic gets only the shared checks.
                if(!observed||coordinator.IsBusy||coordinator.LastOutcome!=DragonetteSocialActivityOutcome.Completed||distance<3f||(expected==DragonettePlayGame.Tag&&!tagged)||(expected==DragonettePlayGame.HideAndSeek&&(!hidden||!found||coordinator.LastFoundCount!=players.Length-1)))
                    throw new System.InvalidOperationException($"Play review failed game={expected} busy={coordinator.IsBusy} outcome={coordinator.LastOutcome} distance={distance:F2} tag={tagged} hidden={hidden} found={found} count={coordinator.LastFoundCount}");
                string line=$"DRAGON_PLAY_REVIEW pass=True game={expected} distance={distance:F2} tags={coordinator.LastTagCount} found={coordinator.LastFoundCount} coordinator={round%players.Length}";
                UnityEngine.Debug.Log(line);System.IO.File.AppendAllText(System.IO.Path.Combine(directory,"review.txt"),line+System.Environment.NewLine);
                // Every slot reservation must be released before the next round starts.
                if(prop.Slots.Any(s=>s.IsReserved)) throw new System.InvalidOperationException("Play reservations leaked after completion.");
            }
        }
    }
}
