/*
 * Follows a player and gale across a 30-50 m trunk between a west and an east point, setting
 * Failed on any inconsistent sample. Each sample projects both positions onto the planar axis and
 * checks corridor bounds and speed. It then accumulates distance and counts trunk contacts and
 * three ordered gates. Completion also needs both actors to rest at the east end for four
 * continuous seconds on the receiving bank. Evidence then packages the result for Matches to
 * compare with a later context.
 */
using System;
using System.Linq;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed class CloudfernCrossingEvidence
    {
        readonly string scope; readonly int slot; readonly int company; readonly int day;
        public int Samples { get; }
        public float Metres { get; }
        public float RestSeconds { get; }
        internal CloudfernCrossingEvidence(string key, int saveSlot, int mask, int date, int count, float metres, float rest)
        { scope = key; slot = saveSlot; company = mask; day = date; Samples = count; Metres = metres; RestSeconds = rest; }
        internal bool Matches(string key, int saveSlot, int mask, int date)
        { return scope == key && slot == saveSlot && company == mask && date >= day && Samples >= 30 && float.IsFinite(Metres) && Metres >= 30f && float.IsFinite(RestSeconds) && RestSeconds >= 4f; }
    }

    public sealed class CloudfernCrossingProgress
    {
        readonly string scope; readonly int slot; readonly int company;
        readonly Vector3 start; readonly Vector3 finish; readonly Vector3 axis; readonly float length;
        readonly Vector3[] previous = new Vector3[2]; readonly float[] metres = new float[2];
        readonly int[] gates = new int[2]; readonly int[] contacts = new int[2];
        int day; int samples; float rest; bool started;
        public bool Failed { get; private set; }
        public bool Complete { get { return !Failed && samples >= 30 && gates[0] == 3 && gates[1] == 3 && contacts[0] >= 15 && contacts[1] >= 15 && metres[0] >= 30f && metres[1] >= 30f && rest >= 4f; } }

        public CloudfernCrossingProgress(string key, int saveSlot, int mask, int date, Vector3 west, Vector3 east)
        {
            if (string.IsNullOrEmpty(key) || date < 0 || !CloudfernState.ValidCompany(mask) || !Finite(west) || !Finite(east)) throw new ArgumentException("Current supported crossing context required");
            scope = key; slot = saveSlot; company = mask; day = date; start = west; finish = east;
            axis = Vector3.ProjectOnPlane(east - west, Vector3.up).normalized;
            // Length is planar, so height differences between the ends do not count.
            length = Vector3.ProjectOnPlane(east - west, Vector3.up).magnitude;
            if (length < 30f || length > 50f) throw new ArgumentException("Bounded trunk crossing required");
        }
        static bool Finite(Vector3 p) { return float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z); }
        static float Planar(Vector3 a, Vector3 b) { return Vector3.ProjectOnPlane(a - b, Vector3.up).magnitude; }
        public void Observe(string key, int saveSlot, int mask, int date, Vector3 player, Vector3 gale, bool supported, bool playerOnTrunk, bool galeOnTrunk, float seconds)
        {
            // This overload always treats the sample as on the receiving bank. ObserveOnBank lets
            // a caller pass false, which resets the rest timer.
            ObserveCore(key, saveSlot, mask, date, player, gale, supported, playerOnTrunk, galeOnTrunk, seconds, true);
        }
        public void ObserveOnBank(string key, int saveSlot, int mask, int date, Vector3 player, Vector3 gale, bool supported, bool playerOnTrunk, bool galeOnTrunk, float seconds, bool receivingBank)
        {
            ObserveCore(key, saveSlot, mask, date, player, gale, supported, playerOnTrunk, galeOnTrunk, seconds, receivingBank);
        }
        void ObserveCore(string key, int saveSlot, int mask, int date, Vector3 player, Vector3 gale, bool supported, bool playerOnTrunk, bool galeOnTrunk, float seconds, bool receivingBank)
        {
            if (Failed || Complete) return;
            if (key != scope || saveSlot != slot || mask != company || date < day || !supported || !Finite(player) || !Finite(gale) || !float.IsFinite(seconds) || seconds <= 0f || seconds > 0.5f)
            { Failed = true; return; }
            day = date;
            for (int i = 0; i < 2; i++)
            {
                Vector3 p = i == 0 ? player : gale;
                // s is the distance along the axis from start, and c is the nearest axis point, so
                // Planar(p, c) is the sideways offset.
                float s = Vector3.Dot(Vector3.ProjectOnPlane(p - start, Vector3.up), axis);
                Vector3 c = start + axis * s;
                // Each actor must stay within 4 m of the axis and within 9 m beyond either end.
                // Before the first accepted sample, each must also be within 9 m of start.
                if (Planar(p, c) > 4f || s < -9f || s > length + 9f || (!started && Planar(p, start) > 9f)) { Failed = true; return; }
                if (started)
                {
                    // Steps are limited to 20 m/s plus 0.5 m, e.g. 5.5 m for a 0.25 s sample. The
                    // first sample only seeds previous.
                    if (Vector3.Distance(p, previous[i]) > 20f * seconds + 0.5f) { Failed = true; return; }
                    metres[i] += Planar(p, previous[i]);
                }
                previous[i] = p;
                if (i == 0 ? playerOnTrunk : galeOnTrunk)
                {
                    contacts[i]++;
                    // Gates count in order, only while on the trunk, within 2 m of 20%, 50% and
                    // 80% of length. For a 40 m trunk that is 8, 20 and 32 m.
                    if (gates[i] < 3 && Mathf.Abs(s - length * (0.2f + 0.3f * gates[i])) <= 2f) gates[i]++;
                }
            }
            started = true;
            samples++;
            bool arrival = receivingBank && gates[0] == 3 && gates[1] == 3 && contacts[0] >= 15 && contacts[1] >= 15 &&
                metres[0] >= 30f && metres[1] >= 30f && Planar(player, finish) <= 4f && Planar(gale, finish) <= 7f;
            // Rest counts only consecutive arrival samples, and any miss resets it. Complete
            // therefore needs 4 s unbroken, e.g. eight 0.5 s samples.
            rest = arrival ? rest + seconds : 0f;
        }
        /// <summary>
        /// Metres reports the smaller of the two actors' distances.
        /// </summary>
        public CloudfernCrossingEvidence Evidence() { return Complete ? new CloudfernCrossingEvidence(scope, slot, company, day, samples, Mathf.Min(metres[0], metres[1]), rest) : null; }
    }
}
