/*
 * Tracks a ten-step Lagoonveil sequence. LagoonveilRouteProgress takes timed samples of a group of
 * actors and checks that all of them pass ordered checkpoints with the required wet or dry
 * contact, while it adds up shared swim time and each actor's planar distance. When complete it
 * yields LagoonveilRouteEvidence. The serializable LagoonveilState then accepts that evidence in
 * Record, storing one receipt per experience in enum order. Clues must be recorded after three
 * receipts and the nook prepared after eight before MouthClues and PracticeNook can be recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DradeRa.Community
{
    public enum LagoonveilExperience
    {
        Invitation, Landing, PracticeSwim, MouthClues, FirstCaveRest,
        HiddenLagoon, TravellerMarks, ReturnLoop, PracticeNook, RememberedRest
    }

    public enum LagoonveilContact { Either, Swimming, DryGround }

    /// <summary>
    /// Holds the result of a completed route; only this assembly can construct it, and it is built
    /// by LagoonveilRouteProgress.Evidence.
    /// </summary>
    public sealed class LagoonveilRouteEvidence
    {
        private readonly LagoonveilExperience experience;
        private readonly int day, company;
        private readonly string scope;
        public int Waypoints { get; }
        public int Samples { get; }
        public float SwimSeconds { get; }
        public float Metres { get; }
        internal LagoonveilRouteEvidence(LagoonveilExperience experience, int day, int company, string scope, int waypoints, int samples, float swimming, float metres)
        {
            this.experience = experience; this.day = day; this.company = company; this.scope = scope;
            Waypoints = waypoints; Samples = samples; SwimSeconds = swimming; Metres = metres;
        }
        /// <summary>
        /// Rechecks the same thresholds that Complete uses, so Record can reject evidence from
        /// another experience, day, company or scope.
        /// </summary>
        public bool Matches(LagoonveilExperience expected, int expectedDay, int expectedCompany, string expectedScope)
        {
            return experience == expected && day == expectedDay && company == expectedCompany && scope == expectedScope
                && Waypoints >= 3 && Samples >= 2 && SwimSeconds >= 4f && Metres >= LagoonveilState.MinimumMetres(expected);
        }
    }

    public sealed class LagoonveilRouteProgress
    {
        private readonly LagoonveilExperience experience;
        private readonly string scope;
        private readonly int company;
        private readonly Vector3[] points;
        private readonly LagoonveilContact[] contacts;
        private readonly float radius;
        /// <summary>
        /// Stays null until every actor first stands within radius of the first checkpoint; until
        /// then, samples are ignored without being counted.
        /// </summary>
        private Vector3[] previous;
        private float[] distances;
        private float swimming;
        private int next;
        private int samples;
        /// <summary>
        /// Index of the next checkpoint for each actor; an actor advances at most one checkpoint
        /// per sample.
        /// </summary>
        private int[] actorWaypoints;
        private bool sharedDryFinish;
        private int observedDay;
        private bool failed;
        public int NextWaypoint => next;
        public bool Failed => failed;
        /// <summary>
        /// Needs every actor past the last checkpoint, all of them standing dry at the finish in
        /// the latest sample, at least two samples, four seconds of shared swimming, and each
        /// actor's distance at or above the experience minimum.
        /// </summary>
        public bool Complete => !failed && next == points.Length && sharedDryFinish && samples >= 2 && swimming >= 4f
            && distances != null && distances.Min() >= LagoonveilState.MinimumMetres(experience);
        /// <summary>
        /// Company is a bitmask of up to eight actor slots. The route needs at least three points,
        /// a contact for each point, a swimming checkpoint somewhere and a dry final checkpoint.
        /// </summary>
        public LagoonveilRouteProgress(LagoonveilExperience experience, string scope, int day, int company, Vector3[] points, LagoonveilContact[] contacts, float radius = 3f)
        {
            if (!LagoonveilState.NeedsRoute(experience) || !LagoonveilState.ValidCompany(experience, company) || string.IsNullOrEmpty(scope) || day < 0
                || points == null || contacts == null || points.Length < 3 || points.Length != contacts.Length
                || !float.IsFinite(radius) || radius <= 0f || radius > 4f || points.Any(p => !Finite(p))
                || contacts.Any(c => !Enum.IsDefined(typeof(LagoonveilContact), c))
                || contacts[contacts.Length - 1] != LagoonveilContact.DryGround || !contacts.Contains(LagoonveilContact.Swimming))
                throw new ArgumentException("Physical route must have ordered wet checkpoints and a dry supported finish");
            float extent = 0f;
            for (int i = 1; i < points.Length; i++)
            {
                float step = Planar(points[i], points[i - 1]);
                // Consecutive checkpoints must be more than two radii apart on the x-z plane; with
                // the default radius of 3, each step must exceed 6 metres.
                if (step <= radius * 2f) throw new ArgumentException("Route checkpoint envelopes overlap");
                extent += step;
            }
            // The summed straight-line steps must reach the same minimum that each actor's walked
            // distance is later held to.
            if (extent < LagoonveilState.MinimumMetres(experience)) throw new ArgumentException("Route omits the required physical journey extent");
            this.experience = experience; this.scope = scope; observedDay = day; this.company = company;
            // Arrays are cloned so later changes by the caller cannot move the checkpoints.
            this.points = (Vector3[])points.Clone(); this.contacts = (LagoonveilContact[])contacts.Clone(); this.radius = radius;
        }
        private static bool Finite(Vector3 p) => float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z);
        private static float Planar(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
        /// <summary>
        /// Expects one sample per frame: actors, wet and dry are parallel arrays with one entry per
        /// set bit of company, and seconds is the frame time.
        /// </summary>
        public void Observe(string currentScope, int currentDay, int currentCompany, Vector3[] actors, bool[] wet, bool[] dry, bool eligible, float seconds)
        {
            if (failed || Complete) return;
            // Any bad sample fails the route for good; a frame longer than 0.25 s, a day earlier
            // than the last one seen, or a change of scope or company counts as bad.
            if (!eligible || currentScope != scope || currentDay < observedDay || currentCompany != company || !float.IsFinite(seconds) || seconds <= 0f || seconds > .25f
                || actors == null || wet == null || dry == null || actors.Length < 2 || actors.Length != wet.Length || actors.Length != dry.Length || actors.Any(p => !Finite(p)))
            { failed = true; return; }
            observedDay = currentDay;
            // Counts the set bits of company, so 33 (bits 0 and 5) requires exactly two actors.
            int bits = 0; for (int i = 0; i < 8; i++) bits += (company >> i) & 1;
            if (actors.Length != bits) { failed = true; return; }
            if (previous == null)
            {
                if (actors.Any(p => Planar(p, points[0]) > radius)) return;
                previous = (Vector3[])actors.Clone(); distances = new float[actors.Length]; actorWaypoints = new int[actors.Length];
            }
            else
            {
                for (int i = 0; i < actors.Length; i++)
                {
                    // The speed cap is 8 m/s plus 0.15 m of slack; with seconds = 0.25, a move
                    // over 2.15 m fails the route.
                    float move = Planar(actors[i], previous[i]); if (move > 8f * seconds + .15f) { failed = true; return; }
                    distances[i] += move; previous[i] = actors[i];
                }
            }
            samples++;
            // Swim time only grows while every actor is wet in the same sample.
            if (wet.All(v => v)) swimming += seconds;
            for (int i = 0; i < actors.Length; i++)
            {
                int currentWaypoint = actorWaypoints[i];
                // A checkpoint is passed only with the right contact: Either always, Swimming when
                // wet, DryGround when dry and not wet, and always within radius on the plane.
                if (currentWaypoint != points.Length && (contacts[currentWaypoint] == LagoonveilContact.Either || (contacts[currentWaypoint] == LagoonveilContact.Swimming && wet[i]) || (contacts[currentWaypoint] == LagoonveilContact.DryGround && dry[i] && !wet[i])) && Planar(actors[i], points[currentWaypoint]) <= radius) actorWaypoints[i]++;
            }
            // The group's progress is that of its slowest actor.
            next = Mathf.Min(actorWaypoints);
            // Recomputed on every sample, so the group must still be together, dry, at the last
            // checkpoint when Complete is read.
            sharedDryFinish = dry.All(v => v) && wet.All(v => !v) && actors.All(p => Planar(p, points[points.Length - 1]) <= radius);
            // Reaching the end without enough samples, swim time or distance cannot be recovered
            // later, so it fails the route at once.
            if (next == points.Length && (samples < 2 || swimming < 4f || distances.Min() < LagoonveilState.MinimumMetres(experience))) failed = true;
        }
        /// <summary>
        /// Day is the latest observed day, so Record must be called with that same day.
        /// </summary>
        public LagoonveilRouteEvidence Evidence() => Complete ? new LagoonveilRouteEvidence(experience, observedDay, company, scope, points.Length, samples, swimming, distances.Min()) : null;
    }

    /// <summary>
    /// Persisted progress: receipts must appear in enum order, so receipt i is for experience i,
    /// with non-decreasing days.
    /// </summary>
    [Serializable]
    public sealed class LagoonveilState
    {
        [SerializeField] private int version = 1;
        [SerializeField] private List<Receipt> receipts = new List<Receipt>();
        [SerializeField] private int clueMask;
        [SerializeField] private bool nookPrepared;
        [SerializeField] private int clueDay = -1;
        [SerializeField] private int nookDay = -1;
        public static LagoonveilState Create() => new LagoonveilState();
        public int CompletedCount => receipts?.Count ?? 0;
        /// <summary>
        /// Returns -1 when there are no receipts, so any non-negative day passes the day &gt;=
        /// LastDay checks.
        /// </summary>
        public int LastDay => CompletedCount == 0 ? -1 : receipts[CompletedCount - 1].day;
        public bool NookPrepared => nookPrepared;
        /// <summary>
        /// Because receipts follow enum order, an experience is done exactly when its index is
        /// below the receipt count.
        /// </summary>
        public bool Has(LagoonveilExperience experience) => Enum.IsDefined(typeof(LagoonveilExperience), experience) && (int)experience < CompletedCount;
        public bool HasClue(int index) => index >= 0 && index < 2 && (clueMask & (1 << index)) != 0;
        public static bool NeedsRoute(LagoonveilExperience experience) =>
               experience == LagoonveilExperience.Landing || experience == LagoonveilExperience.PracticeSwim || experience == LagoonveilExperience.FirstCaveRest
            || experience == LagoonveilExperience.HiddenLagoon || experience == LagoonveilExperience.ReturnLoop || experience == LagoonveilExperience.PracticeNook || experience == LagoonveilExperience.RememberedRest;
        /// <summary>
        /// FirstCaveRest needs 35 m, HiddenLagoon 20 m, ReturnLoop 40 m and every other experience
        /// 12 m.
        /// </summary>
        public static float MinimumMetres(LagoonveilExperience experience) => experience == LagoonveilExperience.FirstCaveRest ? 35f : experience == LagoonveilExperience.HiddenLagoon ? 20f : experience == LagoonveilExperience.ReturnLoop ? 40f : 12f;
        public static bool ValidCompany(LagoonveilExperience experience, int company)
        {
            if (!Enum.IsDefined(typeof(LagoonveilExperience), experience) || company < 0 || company > 255) return false;
            int actors=0; for (int i=0;i<8;i++) actors += (company>>i)&1;
            // Bits 0 and 5 are always required; TravellerMarks also needs bit 3 and PracticeNook
            // bit 4, at most four actors may take part and RememberedRest needs at least three.
            int required = (1<<0)|(1<<5) | ((experience==LagoonveilExperience.TravellerMarks)?(1<<3):0) | ((experience==LagoonveilExperience.PracticeNook)?(1<<4):0);
            return actors <= 4 && (company & required) == required && (experience != LagoonveilExperience.RememberedRest || actors >= 3);
        }
        /// <summary>
        /// Ties the side state to the receipts. Clues can exist only after three receipts, and once
        /// MouthClues is stored both clues must be set, no later than its day. The nook flag and
        /// nookDay must agree, the nook can only be prepared after eight receipts, and it must be
        /// set by PracticeNook's day.
        /// </summary>
        public bool IsValid => version == 1 && receipts != null && receipts.Count <= 10
            && clueMask >= 0 && clueMask <= 3 && clueDay >= -1 && (CompletedCount >= 3 || clueMask == 0)
            && (clueMask == 0 || clueDay >= 0) && (CompletedCount < 4 || (clueMask == 3 && clueDay <= (receipts[3]?.day ?? -1)))
            && nookDay >= -1 && (nookPrepared == (nookDay >= 0))
            && (!nookPrepared || (CompletedCount >= 8 && nookDay >= (receipts[7]?.day ?? int.MaxValue)))
            && (CompletedCount < 9 || (nookPrepared && nookDay <= (receipts[8]?.day ?? -1)))
            && receipts.Select((r, i) => r != null && (int)r.experience == i && r.day >= 0 && r.day >= (i == 0 ? 0 : receipts[i - 1]?.day ?? int.MaxValue)
                && ValidCompany(r.experience, r.company)
                && (NeedsRoute(r.experience) ? r.waypoints >= 3 && r.samples >= 2 && float.IsFinite(r.swimSeconds) && r.swimSeconds >= 4f
                    && float.IsFinite(r.metres) && r.metres >= MinimumMetres(r.experience)
                    : r.waypoints == 0 && r.samples == 0 && r.swimSeconds == 0f && r.metres == 0f)).All(v => v);
        public bool RecordClue(int index, int day, int company)
        {
            // Only allowed while exactly three receipts exist; each of the two clues can be set
            // once, and clueDay moves forward only.
            if (!IsValid || CompletedCount != 3 || index < 0 || index > 1 || day < LastDay || day < clueDay || !ValidCompany(LagoonveilExperience.MouthClues, company) || HasClue(index)) return false;
            clueMask |= 1 << index; clueDay = day;
            return true;
        }
        public bool PrepareNook(int day, int company)
        {
            // Only allowed with exactly eight receipts, so the nook is prepared after
            // TravellerMarks and before PracticeNook.
            if (!IsValid || CompletedCount != 8 || nookPrepared || day < LastDay || !ValidCompany(LagoonveilExperience.PracticeNook, company)) return false;
            nookPrepared = true; nookDay = day;
            return true;
        }
        /// <summary>
        /// Appends a receipt only for the next experience in order; on any failed check it returns
        /// false and leaves the state unchanged.
        /// </summary>
        public bool Record(LagoonveilExperience experience, int day, int company, string scope, LagoonveilRouteEvidence route = null)
        {
            if (!IsValid || !Enum.IsDefined(typeof(LagoonveilExperience), experience)
                || (int)experience != CompletedCount || day < 0 || day < LastDay || day < clueDay || !ValidCompany(experience, company) || string.IsNullOrEmpty(scope)
                || (experience == LagoonveilExperience.MouthClues && clueMask != 3)
                || (experience == LagoonveilExperience.PracticeNook && (!nookPrepared || day < nookDay)))
                return false;
            // Route experiences must bring evidence that matches this exact experience, day,
            // company and scope.
            if (NeedsRoute(experience))
            {
                if (route == null || !route.Matches(experience, day, company, scope)) return false;
            }
            // Non-route experiences must not carry evidence, which keeps their stored metrics at
            // zero as IsValid requires.
            if (!NeedsRoute(experience) && route != null) return false;
            receipts.Add(new Receipt
            {
                experience=experience, day=day, company=company,
                waypoints=route == null ? 0 : route.Waypoints, samples=route == null ? 0 : route.Samples,
                swimSeconds=route == null ? 0f : route.SwimSeconds, metres=route == null ? 0f : route.Metres
            });
            return true;
        }
        /// <summary>
        /// One stored step, serialized as public fields; IsValid checks it again whenever state is
        /// used.
        /// </summary>
        [Serializable]
        private sealed class Receipt
        {
            public LagoonveilExperience experience;
            public int day;
            public int company;
            public int waypoints;
            public int samples;
            public float swimSeconds;
            public float metres;
        }
    }
}
