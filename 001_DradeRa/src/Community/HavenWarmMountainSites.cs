/*
 * Defines the warm mountain paths and a staged progression up them. The sites asset holds an
 * approach route that forks into two rest routes, a warning sign near the fork, and a corridor
 * test measuring an actor's distance to any route segment. The state records asking, learning the
 * approach, reading the warnings, choosing a rest and reaching it, in that order. Each step stores
 * its day and, from the approach onward, a company mask. Each step is refused unless the stored
 * state is valid, the previous step is done and the day is not earlier.
 */
using System;
using System.Linq;
using UnityEngine;
namespace DradeRa.Community
{
    public sealed class HavenWarmMountainSites : ScriptableObject
    {
        [SerializeField] private GameObject warningSign;
        [SerializeField] private Vector3 warningSignPoint;
        [SerializeField] private Vector3[] approach, shadedRest, rockTerrace;
        public GameObject WarningSign { get { return warningSign; } }
        public Vector3 WarningSignPoint { get { return warningSignPoint; } }
        /// <summary>
        /// The last approach point is the fork where both rest routes start, according to IsValid.
        /// </summary>
        public Vector3 WarningPoint { get { Vector3[] values = approach; return values[values.Length - 1]; } }
        public Vector3[] Route(HavenMountainRest rest)
        {
            // Unchosen and any other value return the approach route.
            switch (rest) { case HavenMountainRest.RockTerrace: return rockTerrace; case HavenMountainRest.ShadedMeadow: return shadedRest; default: return approach; }
        }
        public bool ContainsRouteCorridor(Vector3 actor, float radius)
        {
            // A non-positive or non-finite radius and a non-finite actor position are rejected
            // before any geometry runs.
            if (radius <= 0 || !float.IsFinite(radius) || !float.IsFinite(actor.sqrMagnitude)) return false;
            foreach (Vector3[] route in new[] { approach, shadedRest, rockTerrace })
                if (route != null)
                    for (int i = 1; i < route.Length; i++)
                    {
                        Vector3 segment = route[i] - route[i - 1];
                        // Near-zero segments are skipped so the projection below never divides by
                        // a tiny length.
                        if (segment.sqrMagnitude < .0001f) continue;
                        // The projection is clamped to the segment. For the segment (0,0,0) to
                        // (10,0,0) and an actor at (4,0,3), t is 0.4 and the closest point is
                        // (4,0,0), so the distance is 3, which passes at radius 3.
                        Vector3 closest = route[i - 1] + segment * Mathf.Clamp01(Vector3.Dot(actor - route[i - 1], segment) / segment.sqrMagnitude);
                        if ((actor - closest).sqrMagnitude <= radius * radius) return true;
                    }
            return false;
        }
        private static bool ValidRoute(Vector3[] points)
        {
            // Every point must be finite with height between 13 and 52, and consecutive points
            // must be between .1 and 6 apart.
            return points != null && points.Length >= 2 && points.All(p => float.IsFinite(p.sqrMagnitude) && p.y > 13 && p.y < 52)
                   && points.Zip(points.Skip(1), (a, b) => Vector3.Distance(a, b)).All(d => d > .1f && d < 6f);
        }
        public bool IsValid
        {
            get
            {
                if (!warningSign || !float.IsFinite(warningSignPoint.sqrMagnitude) || !ValidRoute(approach) || !ValidRoute(shadedRest) || !ValidRoute(rockTerrace)) return false;
                Vector3[] a = approach, s = shadedRest, t = rockTerrace;
                // Both rest routes must start at the approach end, the sign must stand 3 to 7
                // units from that end, and the two rest endpoints must be more than 20 apart.
                return Vector3.Distance(a[a.Length - 1], s[0]) < .01f && Vector3.Distance(a[a.Length - 1], t[0]) < .01f && Vector3.Distance(warningSignPoint, WarningPoint) is > 3f and < 7f && Vector3.Distance(s[s.Length - 1], t[t.Length - 1]) > 20f;
            }
        }
    }

    [Serializable] public sealed class HavenWarmMountainState
    {
        [SerializeField] private int version = 1;
        /// <summary>
        /// A day of -1 means the step has not happened; the company fields stay 0 until their steps
        /// happen.
        /// </summary>
        [SerializeField] private int askedDay = -1, approachDay = -1, warningDay = -1, choiceDay = -1, restDay = -1;
        [SerializeField] private int approachCompany, warningCompany, restCompany;
        [SerializeField] private HavenMountainRest chosenRest = HavenMountainRest.Unchosen;
        public static HavenWarmMountainState Create() { return new HavenWarmMountainState(); }
        public bool Asked { get { return askedDay >= 0; } }
        public bool LearnedApproach { get { return approachDay >= 0; } }
        public bool ReadWarnings { get { return warningDay >= 0; } }
        public bool HasChosenRest { get { return chosenRest != HavenMountainRest.Unchosen; } }
        public bool Completed { get { return restDay >= 0; } }
        public HavenMountainRest ChosenRest { get { return chosenRest; } }
        public int AskedDay { get { return askedDay; } }
        public int ApproachDay { get { return approachDay; } }
        public int WarningDay { get { return warningDay; } }
        public int RestDay { get { return restDay; } }
        public int ApproachCompany { get { return approachCompany; } }
        public int WarningCompany { get { return warningCompany; } }
        public int RestCompany { get { return restCompany; } }
        private static bool Company(int mask)
        {
            // Bits 0 and 6 are required and no bit above 7 may be set. The count covers bits 1 to
            // 7, including bit 6, so 71 passes with a count of 3, and 79 fails with a count of 4.
            return (mask & 65) == 65 && (mask & ~255) == 0 && Enumerable.Range(1, 7).Count(i => (mask & (1 << i)) != 0) <= 3;
        }
        public bool IsValid
        {
            get
            {
                if (version != 1 || askedDay < -1 || !Enum.IsDefined(typeof(HavenMountainRest), chosenRest)) return false;
                // Each stage needs the previous one and a day not earlier than it. An unreached
                // stage must keep its defaults.
                if (LearnedApproach ? !(Asked && approachDay >= askedDay && Company(approachCompany)) : (approachDay != -1 || approachCompany != 0)) return false;
                if (ReadWarnings ? !(LearnedApproach && warningDay >= approachDay && Company(warningCompany)) : (warningDay != -1 || warningCompany != 0)) return false;
                if (HasChosenRest ? !(ReadWarnings && choiceDay >= warningDay) : choiceDay != -1) return false;
                return Completed ? HasChosenRest && restDay >= choiceDay && Company(restCompany) : (restDay == -1 && restCompany == 0);
            }
        }
        public bool Ask(int day) { if (!IsValid || Asked || day < 0) return false; askedDay = day; return true; }
        public bool LearnApproach(int day, int actualCompany) { if (!IsValid || !Asked || LearnedApproach || day < askedDay || !Company(actualCompany)) return false; approachDay = day; approachCompany = actualCompany; return true; }
        public bool ReadWarningSigns(int day, int actualCompany) { if (!IsValid || !LearnedApproach || ReadWarnings || day < approachDay || !Company(actualCompany)) return false; warningDay = day; warningCompany = actualCompany; return true; }
        /// <summary>
        /// The rest choice may be changed any number of times before the rest is reached, but never
        /// to an earlier day than the previous choice.
        /// </summary>
        public bool ChooseRest(HavenMountainRest choice, int day)
        { if (!IsValid || !ReadWarnings || Completed || day < warningDay || (HasChosenRest && day < choiceDay) || !Enum.IsDefined(typeof(HavenMountainRest), choice) || choice == HavenMountainRest.Unchosen) return false; chosenRest = choice; choiceDay = day; return true; }
        /// <summary>
        /// Reaching the rest completes the progression, and later calls to ChooseRest or
        /// ReachChosenRest fail.
        /// </summary>
        public bool ReachChosenRest(int day, int actualCompany) { if (!IsValid || !HasChosenRest || Completed || day < choiceDay || !Company(actualCompany)) return false; restDay = day; restCompany = actualCompany; return true; }
    }
}
