/*
 * Records a three-step arc (find, interpret, match) as one-way flags, each with the day and a
 * company bitmask captured when it was set. Find, Interpret and Match must succeed in that order:
 * each later step requires the previous flag, a day no earlier than the previous step's day, and a
 * company mask accepted by Company. IsValid rechecks the same rules on deserialized data, so a
 * save that skips a step or goes back in time is rejected.
 */
using System;
using UnityEngine;

namespace DradeRa.Community
{
    /// <summary>
    /// Durable evidence of meeting the Dragonettes who keep another sky island.
    ///
    /// The marker itself remains in HavenOccasionsState's existing compact memory.
    /// This receipt records the Find/Interpret/Match arc, including an interrupted
    /// end-of-day handoff, without adding another save format or organiser format.
    /// </summary>
    [Serializable]
    public sealed class HavenIslandMeetingState
    {
        [SerializeField] private bool found;
        [SerializeField] private bool interpreted;
        [SerializeField] private bool matched;
        [SerializeField] private int foundDay;
        [SerializeField] private int interpretedDay;
        [SerializeField] private int matchedDay;
        [SerializeField] private int foundCompany;
        [SerializeField] private int interpretedCompany;
        [SerializeField] private int matchedCompany;

        public bool Found => found;
        public bool Interpreted => interpreted;
        public bool Matched => matched;
        /// <summary>
        /// FoundDay and MatchedDay report -1 while the step is unset, even though the stored field
        /// then holds 0.
        /// </summary>
        public int FoundDay => found ? foundDay : -1;
        public int MatchedDay => matched ? matchedDay : -1;
        public int FoundCompany => foundCompany;
        public int MatchedCompany => matchedCompany;

        public static HavenIslandMeetingState Create() => new HavenIslandMeetingState();

        /// <summary>
        /// Accepts a mask only if bit 0 is set, no bit above 0xff is set, and at most three of bits
        /// 1–7 are set; needsGlimmer additionally requires bit 0x08. For example 0x0B (bits 0, 1,
        /// 3) passes either way, 0x05 passes only without needsGlimmer, and 0x1F fails with four
        /// bits among 1–7.
        /// </summary>
        private static bool Company(int mask, bool needsGlimmer)
        {
            if ((mask & 0x01) == 0 || (mask & ~0xff) != 0)
            {
                return false;
            }

            int count = 0;
            for (int bit = 1; bit <= 7; bit++)
            {
                if ((mask & (1 << bit)) != 0)
                {
                    count++;
                }
            }

            return count <= 3 && (!needsGlimmer || (mask & 0x08) != 0);
        }

        public bool IsValid
        {
            get
            {
                // An unset step must keep its default zero day and company, so a freshly created
                // state is valid, while a set step requires its predecessor and a non-decreasing
                // day.
                bool foundAuthored = found
                    ? foundDay >= 0 && Company(foundCompany, false)
                    : foundDay == 0 && foundCompany == 0;
                bool interpretedAuthored = interpreted
                    ? found && interpretedDay >= foundDay && Company(interpretedCompany, true)
                    : interpretedDay == 0 && interpretedCompany == 0;
                bool matchedAuthored = matched
                    ? interpreted && matchedDay >= interpretedDay && Company(matchedCompany, true)
                    : matchedDay == 0 && matchedCompany == 0;
                return foundAuthored && interpretedAuthored && matchedAuthored;
            }
        }

        /// <summary>Records the mapped strangers that first answered the find.</summary>
        public bool Find(int day, int company)
        {
            // A repeated Find returns false instead of overwriting the first day and company.
            if (found || day < 0 || !Company(company, false))
            {
                return false;
            }

            found = true;
            foundDay = day;
            foundCompany = company;
            return true;
        }

        /// <summary>Records the shared sighting; Glimmer must be one of those readers.</summary>
        public bool Interpret(int day, int company)
        {
            if (!found || interpreted || day < foundDay || !Company(company, true))
            {
                return false;
            }

            interpreted = true;
            interpretedDay = day;
            interpretedCompany = company;
            return true;
        }

        /// <summary>Completes the meeting without requiring Tide to be present.</summary>
        public bool Match(int day, int company)
        {
            if (!interpreted || matched || day < interpretedDay || !Company(company, true))
            {
                return false;
            }

            matched = true;
            matchedDay = day;
            matchedCompany = company;
            return true;
        }
    }
}
