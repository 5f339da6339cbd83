/*
 * Holds authored positions for the Lagoonveil missions and turns them into the next point a
 * navigation marker should aim at. Route and ClueNavigationTarget keep progress in caller-owned
 * hint and previous-index variables passed by ref, so one player must reuse the same variables on
 * every call. IsValid checks the asset's shape, OwnedGuideFlightEvidence decides whether a
 * recorded guided flight counts, and LagoonveilMissions unlocks ten missions one after another.
 */
using System;
using System.Linq;
using DradeRa.Missions;
using DradeRa.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DradeRa.Community
{
    [CreateAssetMenu(menuName = "DradeRa/Islands/Lagoonveil Sites")]
    public sealed class LagoonveilSites : ScriptableObject
    {
        [SerializeField] ClueApproach[] clueApproaches = Array.Empty<ClueApproach>();
        [SerializeField] Route[] routes = Array.Empty<Route>();
        [SerializeField] Vector3[] places = Array.Empty<Vector3>();
        [SerializeField] Vector3[] clues = Array.Empty<Vector3>();
        [Serializable] public sealed class Route
        {
            public LagoonveilExperience experience;
            public Vector3[] points;
            public LagoonveilContact[] contacts;
            public Vector3[] shoreApproach = Array.Empty<Vector3>();
            /// <summary>
            /// Changing waypoint resets hint. In a detour, hint walks the shore points forward
            /// toward waypoint 1, or backward toward the last waypoint, passing any within 1 m of
            /// the player horizontally. Standing by shoreApproach[0] on waypoint 1 moves hint to 1
            /// and returns shoreApproach[1]. Once all are passed, the waypoint itself is returned.
            /// </summary>
            public Vector3 NavigationTarget(int waypoint, Vector3 player, ref int hint, ref int previousWaypoint)
            {
                waypoint = Mathf.Clamp(waypoint, 0, points.Length - 1);
                if (previousWaypoint != waypoint) { hint = 0; previousWaypoint = waypoint; }
                // Only PracticeNook with shore approach points detours, and only on waypoint 1 or
                // the last waypoint. Every other case points straight at the waypoint.
                if (experience != LagoonveilExperience.PracticeNook || shoreApproach == null || shoreApproach.Length == 0 ||
                    waypoint != 1 && waypoint != points.Length - 1) return points[waypoint];
                bool reversed = waypoint == points.Length - 1;
                while (hint < shoreApproach.Length)
                {
                    Vector3 candidate = shoreApproach[reversed ? shoreApproach.Length - 1 - hint : hint];
                    if (Vector3.ProjectOnPlane(player - candidate, Vector3.up).magnitude > 1f) return candidate;
                    ++hint;
                }
                return points[waypoint];
            }
        }
        /// <summary>
        /// Returns a copy so callers cannot change the asset's points.
        /// </summary>
        public Vector3[] ClueApproachPoints(int index) => clueApproaches != null && clueApproaches.Length == 2 && clueApproaches[index]?.points != null ?
            (Vector3[])clueApproaches[index].points.Clone() : Array.Empty<Vector3>();
        /// <summary>
        /// Distances ignore height. Progress restarts when the clue changes, when every point is
        /// passed but the clue is over 12 m away, or when the player is back within 5 m of the
        /// first point. A restart resumes at the nearest point if it is within 8 m, else at point
        /// 0. Within 8 m of the clue, the clue is the target; otherwise points within 2 m are
        /// skipped.
        /// </summary>
        public Vector3 ClueNavigationTarget(int index, Vector3 player, ref int hint, ref int previousClue)
        {
            float Distance(Vector3 p) => Vector3.ProjectOnPlane(player - p, Vector3.up).magnitude;
            var destination = Clue(index);
            if (clueApproaches == null || clueApproaches.Length != 2 || clueApproaches[index]?.points == null || clueApproaches[index].points.Length == 0) return destination;
            var points = clueApproaches[index].points;
            if (previousClue != index || hint >= points.Length && Distance(destination) > 12f ||
                hint > 0 && Distance(points[0]) < 5f)
            {
                hint = 0; previousClue = index; int nearest = 0;
                for (int i = 1; i < points.Length; ++i) if (Distance(points[i]) < Distance(points[nearest])) nearest = i;
                if (Distance(points[nearest]) < 8f) hint = nearest;
            }
            if (Distance(destination) < 8f) return destination;
            while (hint < points.Length && Distance(points[hint]) < 2f) ++hint;
            return hint < points.Length ? points[hint] : destination;
        }
        public Vector3 Point(int step) => places[step];
        public Vector3 Clue(int index) => clues[index];
        public Route For(LagoonveilExperience experience) => routes.FirstOrDefault(r => r != null && r.experience == experience);
        /// <summary>
        /// Needs 10 places, 2 clues, and finite coordinates. Clue approaches must be absent or
        /// exactly two. Each experience that needs a route must have exactly one, accepted by the
        /// route-progress constructor, and there must be exactly 7 routes.
        /// </summary>
        public bool IsValid => places.Length == 10 && clues.Length == 2 &&
            !places.Concat(clues).Any(p => !float.IsFinite(p.x) || !float.IsFinite(p.y) || !float.IsFinite(p.z)) &&
            (clueApproaches == null || clueApproaches.Length == 0 ||
            clueApproaches.Length == 2 &&
            !clueApproaches.Any(a => a == null || a.points == null || a.points.Any(p => !float.IsFinite(p.x) || !float.IsFinite(p.y) || !float.IsFinite(p.z)))) &&
            Enum.GetValues(typeof(LagoonveilExperience)).Cast<LagoonveilExperience>().All(e => !LagoonveilState.NeedsRoute(e) ||
                routes.Count(r => r != null && r.experience == e) == 1 &&
                For(e) is Route route &&
                (route.shoreApproach == null || !route.shoreApproach.Any(p => !float.IsFinite(p.x) || !float.IsFinite(p.y) || !float.IsFinite(p.z))) &&
                Try(() => new LagoonveilRouteProgress(e, "profile-audit", 0,
                    e == LagoonveilExperience.PracticeNook ? 49 : e == LagoonveilExperience.RememberedRest ? 37 : 33,
                    route.points, route.contacts, 3f))) &&
            routes.Length == 7;
        /// <summary>
        /// Only ArgumentException counts as invalid; any other exception propagates out of IsValid.
        /// </summary>
        static bool Try(Func<LagoonveilRouteProgress> build) { try { build(); return true; } catch (ArgumentException) { return false; } }
        [Serializable] public sealed class ClueApproach { public Vector3[] points = Array.Empty<Vector3>(); }
    }
    public sealed class OwnedGuideFlightEvidence
    {
        readonly string scope; readonly int slot, company, day;
        public int Samples { get; }
        public int Waypoints { get; }
        public float Metres { get; }
        internal OwnedGuideFlightEvidence(string key, int saveSlot, int mask, int date, int count, int reached, float distance)
        { scope = key; slot = saveSlot; company = mask; day = date; Samples = count; Waypoints = reached; Metres = distance; }
        /// <summary>
        /// Needs the same scope, slot and company mask, a date no earlier than the recorded day,
        /// and at least 30 samples, 5 waypoints and a finite 40 m.
        /// </summary>
        internal bool Matches(string key, int saveSlot, int mask, int date) => scope == key && slot == saveSlot &&
            company == mask && date >= day && Samples >= 30 && Waypoints >= 5 && float.IsFinite(Metres) && Metres >= 40f;
    }
    public static class LagoonveilMissions
    {
        /// <summary>
        /// Ids lagoonveil-01 through lagoonveil-10; a mission's index here is its unlock order.
        /// </summary>
        public static readonly string[] Order = Enumerable.Range(1, 10).Select(n => "lagoonveil-" + n.ToString("00")).ToArray();
        public static int Index(string id) => Array.IndexOf(Order, id);
        public static bool Contains(string id) => Index(id) >= 0;
        /// <summary>
        /// Besides an active, available expedition and first-family-empty-nests complete, mission i
        /// needs at least i completions and mission i-1 complete; mission 0 needs neither.
        /// </summary>
        public static bool Unlocked(string id) { int i = Index(id); var expedition = LagoonveilExpedition.Active; return i >= 0 && expedition && expedition.IsAvailable && MissionTimelineController.IsComplete("first-family-empty-nests") && (i == 0 || expedition.State.CompletedCount >= i && MissionTimelineController.IsComplete(Order[i - 1])); }
        /// <summary>
        /// True once the completed count exceeds this index; a null State compares false.
        /// </summary>
        public static bool Satisfied(string id) => Index(id) >= 0 && LagoonveilExpedition.Active && LagoonveilExpedition.Active.State?.CompletedCount > Index(id);
    }
}
