/*
 * Stores restoration progress as an ordered list of receipts, one per distinct improvement, each
 * with the day and company it was completed with. Complete appends only after IsValidFor confirms
 * the whole list against a matched island meeting, so no stage is dated before the meeting's match
 * day and days never decrease. Lookups return the first receipt for an improvement, with -1 or 0
 * when there is none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DradeRa.Community
{
    /// <summary>
    /// Collective progress restoring an overgrown gathering place together.
    /// Each stage is a durable receipt.
    /// </summary>
    [Serializable]
    public sealed class HavenIslandRestorationState
    {
        [Serializable]
        sealed class Receipt
        {
            public HavenIslandImprovement improvement;
            public int day;
            public int company;
        }

        [SerializeField] private List<Receipt> stages;

        public static HavenIslandRestorationState Create() =>
            new HavenIslandRestorationState { stages = new List<Receipt>() };

        public int CompletedCount => stages?.Count ?? 0;
        public int FirstDay => stages is { Count: > 0 } ? stages[0].day : -1;
        public int LastDay => stages is { Count: > 0 } ? stages[stages.Count - 1].day : -1;
        public int LastCompany =>
            stages is { Count: > 0 } ? stages[stages.Count - 1].company : 0;

        public bool Has(HavenIslandImprovement improvement) =>
            stages != null && stages.Any(r =>
                r != null && r.improvement == improvement);

        public int Day(HavenIslandImprovement improvement) =>
            stages?.FirstOrDefault(r =>
                r != null && r.improvement == improvement)?.day ?? -1;

        public int Company(HavenIslandImprovement improvement) =>
            stages?.FirstOrDefault(r =>
                r != null && r.improvement == improvement)?.company ?? 0;

        /// <summary>
        /// Requires bits 0, 2 and 4 (mask 0x15) together, nothing above 0xff, and at most three of
        /// bits 1–7; since bits 2 and 4 already count two, 0x17 passes and 0x37 fails.
        /// </summary>
        private static bool SupportedCompany(int company)
        {
            if ((company & 0x15) != 0x15 || (company & ~0xff) != 0)
            {
                return false;
            }
            int count = 0;
            for (int bit = 1; bit <= 7; bit++)
            {
                if ((company & (1 << bit)) != 0)
                {
                    count++;
                }
            }
            return count <= 3;
        }

        public bool IsValidFor(HavenIslandMeetingState meeting)
        {
            // All is true for an empty list, so an unmatched meeting is accepted until the first
            // stage exists; duplicates fail the Distinct count, and comparing with the sorted days
            // rejects any day earlier than its predecessor.
            return meeting != null && meeting.IsValid && stages != null &&
                   stages.Count <= 3 &&
                   stages.All(r => r != null &&
                                   System.Enum.IsDefined(
                                       typeof(HavenIslandImprovement),
                                       r.improvement) &&
                                   meeting.Matched && r.day >= meeting.MatchedDay &&
                                   SupportedCompany(r.company)) &&
                   stages.Select(r => r.improvement).Distinct().Count() ==
                       stages.Count &&
                   stages.Select(r => r.day).SequenceEqual(
                       stages.Select(r => r.day).OrderBy(d => d));
        }

        public bool Complete(HavenIslandImprovement improvement, int day, int company,
            HavenIslandMeetingState meeting)
        {
            if (!IsValidFor(meeting) || !meeting.Matched ||
                !Enum.IsDefined(typeof(HavenIslandImprovement), improvement) ||
                day < meeting.MatchedDay ||
                stages.Count > 0 && day < stages[stages.Count - 1].day ||
                !SupportedCompany(company) || Has(improvement))
            {
                return false;
            }
            // Appending keeps list order equal to completion order, which FirstDay and LastDay
            // rely on.
            stages.Add(new Receipt { improvement = improvement, day = day, company = company });
            return true;
        }
    }
}
