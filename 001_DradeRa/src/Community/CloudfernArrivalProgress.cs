/*
 * Checks, sample by sample, that a whole company travels from a home point to a landing at least
 * 1000 m away and finishes dry, then issues evidence once every threshold is met.
 * CloudfernArrivalProgress sets Failed on any inconsistent sample and never clears it. The
 * evidence keeps the scope, latest day, company and measured totals so that Matches can compare it
 * with a later context.
 */
using System;
using System.Linq;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed class CloudfernArrivalEvidence
    {
        readonly string scope;
        readonly int day;
        readonly int company;
        public int Samples { get; }
        public float Metres { get; }
        public float SharedTravelSeconds { get; }
        internal CloudfernArrivalEvidence(string key, int date, int mask, int count, float distance, float seconds)
        { scope = key; day = date; company = mask; Samples = count; Metres = distance; SharedTravelSeconds = seconds; }
        internal bool Matches(string key, int date, int mask)
        { return scope == key && date >= day && company == mask && Samples >= 30 && Metres >= 1000f && SharedTravelSeconds >= 8f; }
    }

    public sealed class CloudfernArrivalProgress
    {
        readonly string scope; readonly int company; readonly Vector3 home; readonly Vector3 landing;
        Vector3[] previous; float[] metres; int day; int samples; float sharedTravel; bool dryFinish; bool departed;
        public bool Failed { get; private set; }
        public bool Complete { get { return !Failed && departed && dryFinish && samples >= 30 && sharedTravel >= 8f && metres != null && metres.Min() >= 1000f; } }
        public CloudfernArrivalProgress(string key, int date, int mask, Vector3 start, Vector3 finish)
        {
            if (string.IsNullOrEmpty(key) || date < 0 || !CloudfernState.ValidCompany(mask) || !Finite(start) || !Finite(finish) || Planar(start, finish) < 1000f)
                throw new ArgumentException("Cloudfern arrival needs current save, named company and a real distant destination");
            scope = key; day = date; company = mask; home = start; landing = finish;
        }
        static bool Finite(Vector3 p) { return float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z); }
        static float Planar(Vector3 a, Vector3 b) { return Vector3.ProjectOnPlane(a - b, Vector3.up).magnitude; }
        public void Observe(string key, int date, int mask, Vector3[] actors, bool[] transport, bool[] dry, bool eligible, float seconds)
        {
            if (Failed || Complete) return;
            // One array entry per set bit in the low eight bits of company.
            int expected = 0; for (int i = 0; i < 8; i++) expected += (company >> i) & 1;
            if (!eligible || key != scope || date < day || mask != company || !float.IsFinite(seconds) || seconds <= 0f || seconds > 0.5f || actors == null || transport == null || dry == null || actors.Length != expected || transport.Length != expected || dry.Length != expected || actors.Any(p => !Finite(p))) { Failed = true; return; }
            day = date;
            if (previous == null)
            {
                // The first sample must have every actor within 9 m of home. It only seeds
                // positions and adds no distance.
                if (actors.Any(p => Planar(p, home) > 9f)) { Failed = true; return; }
                previous = (Vector3[])actors.Clone(); metres = new float[expected];
            }
            else for (int i = 0; i < expected; i++)
            {
                // Caps each step at 60 m/s plus 0.5 m, e.g. 30.5 m for a 0.5 s sample.
                if (Vector3.Distance(actors[i], previous[i]) > 60f * seconds + 0.5f) { Failed = true; return; }
                metres[i] += Planar(actors[i], previous[i]); previous[i] = actors[i];
            }
            samples++;
            // Latches once all actors are more than 150 m from home in the same sample.
            departed |= actors.All(p => Planar(p, home) > 150f);
            if (transport.All(v => v)) sharedTravel += seconds;
            // Recomputed every sample, so only the latest sample's dry, off-transport,
            // within-9-m-of-landing state counts.
            dryFinish = dry.All(v => v) && transport.All(v => !v) && actors.All(p => Planar(p, landing) <= 9f);
        }
        public CloudfernArrivalEvidence Evidence()
        { return Complete ? new CloudfernArrivalEvidence(scope, day, company, samples, metres.Min(), sharedTravel) : null; }
    }
}
