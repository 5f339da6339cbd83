/*
 * Runs one play round for a group of dragonettes: the round number picks tag, hide-and-seek or a
 * circle game and who is "it", and the constructor falls back to simpler games when the play area
 * lacks routes or cover. The coordinator calls Tick repeatedly to steer every player along routes
 * built from the area's nodes, and reads Status and Cue for display. Per-player routes and
 * destinations are parallel arrays indexed like the participants array. The session finishes on
 * success, a time limit, or any unroutable or blocked move, after which Finished and Succeeded
 * hold the outcome.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DradeRa.Creatures.Dragonettes
{
    internal sealed class DragonettePlaySession
    {
        private readonly DragonetteSocialActivityController owner;
        private readonly DragonetteRecoveryController[] players;
        private readonly DragonettePlayArea area;
        /// <summary>
        /// One waypoint list per player, same index as players; consumed front-first by Move.
        /// </summary>
        private readonly List<Vector3>[] routes;
        /// <summary>
        /// Node index each player is heading to, or -1 before a destination is set; Finish logs the
        /// area center for -1.
        /// </summary>
        private readonly int[] destinations;
        /// <summary>
        /// Hide-and-seek cover nodes, nearest to the center first; the seeker visits them
        /// cyclically via searchIndex.
        /// </summary>
        private readonly List<int> hidingPlaces = new List<int>();
        private readonly HashSet<int> found = new HashSet<int>();
        private readonly float startedAt;
        private readonly float duration;
        private float phaseStartedAt;
        private float nextTagAt;
        private float nextChaseAt;
        private float nextEscapeAt;
        /// <summary>
        /// Index into players of the current chaser or seeker.
        /// </summary>
        private int it;
        private int searchIndex;

        public DragonettePlayGame Game { get; private set; }
        public DragonettePlayPhase Phase { get; private set; }
        public int Tags { get; private set; }
        public int Found => found.Count;
        public int HiddenCount { get; private set; }
        public bool Finished { get; private set; }
        public bool Succeeded { get; private set; }
        public int ItOrder => players[it].RecoveryOrder;

        public DragonettePlaySession(DragonetteSocialActivityController coordinator,
            DragonetteRecoveryController[] participants, Vector3 center, float seconds, int round)
        {
            owner = coordinator;
            players = participants;
            duration = seconds;
            startedAt = phaseStartedAt = Time.time;
            // The game cycles every round and the "it" player advances every three rounds: round 4
            // with 3 players gives hide-and-seek with it = (4/3)%3 = 1.
            it = (round / 3) % players.Length;
            Game = round % 3 == 0
                ? DragonettePlayGame.Tag
                : round % 3 == 1 ? DragonettePlayGame.HideAndSeek : DragonettePlayGame.Circle;
            routes = players.Select(_ => new List<Vector3>()).ToArray();
            destinations = players.Select(_ => -1).ToArray();
            // Circle needs no area, so area stays unset and Tick ignores the session.
            if (Game == DragonettePlayGame.Circle) return;
            area = new DragonettePlayArea(center, players[0]);
            // Fewer than 16 reachable nodes, or any player with no nearest node, means routes
            // cannot be planned, so the round degrades to Circle.
            if (area.ReachableNodes.Count() < 16 || players.Any(p => area.Nearest(p.transform.position) < 0))
            {
                Game = DragonettePlayGame.Circle;
                Debug.Log("DRAGON_PLAY fallback=Circle reason=no-safe-play-routes", owner);
                return;
            }
            if (Game == DragonettePlayGame.HideAndSeek)
            {
                // A node qualifies as cover when it is more than 3 units from the center, hidden
                // from the seeker's starting position, and more than 2 units from every node
                // already chosen; scanning nearest-first keeps the closest spots.
                foreach (var node in area.ReachableNodes.OrderBy(n => Vector3.Distance(area.Points[n], center)))
                {
                    if (Vector3.Distance(area.Points[node], center) > 3f
                        && IsCovered(players[it].transform.position, area.Points[node])
                        && hidingPlaces.All(n => Vector3.Distance(area.Points[n], area.Points[node]) > 2f))
                        hidingPlaces.Add(node);
                }
                // Every hider needs its own spot; otherwise the round becomes tag.
                if (hidingPlaces.Count < players.Length - 1)
                {
                    Game = DragonettePlayGame.Tag;
                    Debug.Log("DRAGON_PLAY fallback=Tag reason=insufficient-real-cover", owner);
                }
                else
                {
                    Phase = DragonettePlayPhase.Counting;
                    var next = 0;
                    // Hiders get spots in list order, skipping the seeker, so the nearest cover
                    // goes to the lowest non-seeker index.
                    for (var i = 0; i < players.Length; i++) if (i != it) SetDestination(i, hidingPlaces[next++]);
                    hidingPlaces.Sort((a, b) => Vector3.Distance(area.Points[a], center).CompareTo(Vector3.Distance(area.Points[b], center)));
                }
            }
            // Gives runners a two-second head start before the first tag can count.
            nextTagAt = Time.time + 2f;
            Debug.Log($"DRAGON_PLAY begin game={Game} it={Name(it)} routes={area.ReachableNodes.Count()} cover={hidingPlaces.Count}", owner);
        }

        /// <summary>
        /// A spot counts as covered only if the observer can see neither the point nor any of four
        /// offsets 0.35 units away, so a partially visible body is not treated as hidden.
        /// </summary>
        private static bool IsCovered(Vector3 observer, Vector3 point)
        {
            Vector3[] probes = { Vector3.zero, Vector3.right * .35f, Vector3.left * .35f, Vector3.forward * .35f, Vector3.back * .35f };
            foreach (var offset in probes)
                if (DragonettePlayArea.CanSee(observer, point + offset)) return false;
            return true;
        }

        public string Status(DragonetteRecoveryController player)
        {
            int index = System.Array.IndexOf(players, player);
            if (Game == DragonettePlayGame.Circle) return "Playing in a circle";
            if (Game == DragonettePlayGame.Tag) return index == it ? "Playing tag — I'm it!" : $"Playing tag — running from {Name(it)}";
            if (Phase == DragonettePlayPhase.Celebrating) return "Hide-and-seek — everyone found!";
            return index == it ? (Phase == DragonettePlayPhase.Counting ? "Hide-and-seek — counting" : "Hide-and-seek — looking for friends")
                : found.Contains(index) ? "Hide-and-seek — found!" : "Hide-and-seek — hiding";
        }

        public string Cue(DragonetteRecoveryController player)
        {
            int index = System.Array.IndexOf(players, player);
            if (Game == DragonettePlayGame.Circle) return "!";
            if (Game == DragonettePlayGame.Tag) return index == it ? "I'm it!" : "Catch me!";
            if (Phase == DragonettePlayPhase.Celebrating) return "Found everyone!";
            if (index != it) return found.Contains(index) ? "Found!" : "Shh...";
            // Counts two numbers per second, capped at 10: after 1.2 seconds of counting it shows
            // 1 + floor(2.4) = 3, reaching 10 at 4.5 seconds.
            return Phase == DragonettePlayPhase.Counting ? $"{Mathf.Min(10, 1 + Mathf.FloorToInt((Time.time - phaseStartedAt) * 2f))}..." : "Where are you?";
        }

        private string Name(int index) => players[index].GetComponent<DragonetteIdentity>()?.DisplayName ?? players[index].name;

        public void Tick()
        {
            if (Finished || Game == DragonettePlayGame.Circle) return;
            if (Game == DragonettePlayGame.Tag) TickTag(); else TickHideAndSeek();
            // Tag gets twice the requested duration and hide-and-seek four times, never less than
            // 12 seconds: a 5-second duration gives 12 for tag and 20 for hide-and-seek.
            float limit = Mathf.Max(12f, duration * (Game == DragonettePlayGame.Tag ? 2f : 4f));
            // At the time limit tag succeeds if at least one tag happened; hide-and-seek still
            // running counts as failure.
            if (Time.time - startedAt >= limit && !Finished) Finish(Game == DragonettePlayGame.Tag && Tags > 0);
        }

        private void TickTag()
        {
            if (Time.time >= nextChaseAt)
            {
                // The chaser re-targets the closest runner every 0.35 seconds, routing to the node
                // nearest that runner.
                nextChaseAt = Time.time + .35f;
                int target = Enumerable.Range(0, players.Length).Where(i => i != it)
                    .OrderBy(i => Vector3.Distance(players[i].transform.position, players[it].transform.position)).First();
                SetDestination(it, area.Nearest(players[target].transform.position));
            }
            if (Time.time >= nextEscapeAt)
            {
                nextEscapeAt = Time.time + 2.5f;
                for (int i = 0; i < players.Length; i++)
                {
                    if (i == it) continue;
                    // Each runner picks a node 2 to 6 units from itself that is farthest from the
                    // chaser, with a quarter of its distance from the center subtracted to keep
                    // play near the middle; with no such node it routes to its own nearest node.
                    int node = area.ReachableNodes
                        .Where(n => Vector3.Distance(area.Points[n], players[i].transform.position) > 2f
                            && Vector3.Distance(area.Points[n], players[i].transform.position) < 6f)
                        .OrderByDescending(n => Vector3.Distance(area.Points[n], players[it].transform.position)
                            - Vector3.Distance(area.Points[n], area.Center) * .25f).DefaultIfEmpty(area.Nearest(players[i].transform.position)).First();
                    SetDestination(i, node);
                }
            }
            // The chaser moves faster than runners so tags can happen.
            for (int i = 0; i < players.Length; i++) Move(i, i == it ? 1.9f : 1.25f);
            if (Time.time < nextTagAt) return;
            for (int i = 0; i < players.Length; i++)
            {
                // A tag needs a runner within 1.05 units and an unobstructed view between them.
                if (i == it || Vector3.Distance(players[i].transform.position, players[it].transform.position) >= 1.05f
                    || !DragonettePlayArea.CanSee(players[i].transform.position, players[it].transform.position)) continue;
                // Swaps roles, starts a 2.5-second cooldown and zeroes both timers so the new
                // chaser and runners replan on the next tick; returning allows one tag per tick.
                int previous = it; it = i; Tags++; nextTagAt = Time.time + 2.5f; nextChaseAt = nextEscapeAt = 0f;
                Debug.Log($"DRAGON_PLAY tag from={Name(previous)} to={Name(it)} count={Tags}", owner);
                return;
            }
        }

        private void TickHideAndSeek()
        {
            if (Phase == DragonettePlayPhase.Counting)
            {
                // The seeker is held at a point 3 units farther out along its direction from the
                // center while hiders travel.
                players[it].HoldWithinResidentActivity(owner, players[it].transform.position + (players[it].transform.position - area.Center).normalized * 3f);
                for (int i = 0; i < players.Length; i++) if (i != it) Move(i, 1.35f);
                // A hider counts as hidden once its route is used up and the seeker cannot see it.
                HiddenCount = Enumerable.Range(0, players.Length).Count(i => i != it && routes[i].Count == 0
                    && !DragonettePlayArea.CanSee(players[it].transform.position, players[i].transform.position));
                // Searching starts only after at least 5 seconds of counting with every hider
                // hidden; if that never happens, 18 seconds of counting ends the round as a
                // failure.
                if (Time.time - phaseStartedAt >= 5f && HiddenCount == players.Length - 1)
                {
                    Phase = DragonettePlayPhase.Searching; phaseStartedAt = Time.time;
                    SetDestination(it, hidingPlaces[searchIndex]);
                    Debug.Log($"DRAGON_PLAY hidden count={HiddenCount} countingSeconds={Time.time - startedAt:F2}", owner);
                }
                else if (Time.time - phaseStartedAt >= 18f) Finish(false);
                return;
            }
            if (Phase == DragonettePlayPhase.Celebrating)
            {
                foreach (var player in players) player.HoldWithinResidentActivity(owner, area.Center);
                // After 2 seconds of celebration the round ends successfully.
                if (Time.time - phaseStartedAt > 2f) Finish(true);
                return;
            }
            Move(it, 1.4f);
            for (int i = 0; i < players.Length; i++)
            {
                // A hider is found when it is within 4.5 units of the seeker and in view; found
                // hiders stay found.
                if (i == it || found.Contains(i) || Vector3.Distance(players[it].transform.position, players[i].transform.position) >= 4.5f
                    || !DragonettePlayArea.CanSee(players[it].transform.position, players[i].transform.position)) continue;
                found.Add(i);
                Debug.Log($"DRAGON_PLAY found seeker={Name(it)} friend={Name(i)} count={Found}", owner);
            }
            // Found hiders gather at the seeker, while the rest wait one unit forward of their
            // hiding node.
            for (int i = 0; i < players.Length; i++)
                if (i != it) players[i].HoldWithinResidentActivity(owner, found.Contains(i)
                    ? players[it].transform.position : area.Points[destinations[i]] + Vector3.forward);
            if (found.Count == players.Length - 1)
            {
                Phase = DragonettePlayPhase.Celebrating; phaseStartedAt = Time.time; return;
            }
            // When the seeker reaches a hiding place it moves to the next one, wrapping around to
            // the nearest after the farthest.
            if (routes[it].Count == 0)
            {
                searchIndex = (searchIndex + 1) % hidingPlaces.Count;
                SetDestination(it, hidingPlaces[searchIndex]);
            }
        }

        private void SetDestination(int player, int node)
        {
            // A missing node or a failed route ends the round as a failure; the destination is
            // only recorded when routing succeeds.
            if (node < 0 || !area.TryRoute(players[player].transform.position, node, routes[player])) { Finish(false); return; }
            destinations[player] = node;
        }

        private void Move(int player, float speed)
        {
            var route = routes[player]; var controller = players[player];
            while (route.Count > 0 && Vector3.Distance(controller.transform.position, route[0]) < .18f) route.RemoveAt(0);
            // A player with no route left waits at the area center.
            if (route.Count == 0) { controller.HoldWithinResidentActivity(owner, area.Center); return; }
            // A blocked path to the next waypoint ends the round rather than letting the player
            // push through.
            if (!DragonettePlayArea.CanTravel(controller.transform.position, route[0])) { Finish(false); return; }
            controller.MoveWithinResidentActivity(owner, route[0], speed);
        }

        private void Finish(bool success)
        {
            Finished = true; Succeeded = success;
            Debug.Log($"DRAGON_PLAY end game={Game} success={success} tags={Tags} found={Found} elapsed={Time.time - startedAt:F2} phase={Phase}", owner);
            // On failure, logs each player's position, target, remaining waypoints and whether the
            // current "it" player can see them.
            if (!success) Debug.Log("DRAGON_PLAY incomplete " + string.Join(";", Enumerable.Range(0, players.Length)
                .Select(i => $"{Name(i)} position={players[i].transform.position:F2} target={(destinations[i] < 0 ? area.Center : area.Points[destinations[i]]):F2} remaining={routes[i].Count} visible={DragonettePlayArea.CanSee(players[it].transform.position, players[i].transform.position)}")), owner);
        }
    }
}
