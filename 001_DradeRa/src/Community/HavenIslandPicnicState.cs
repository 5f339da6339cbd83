/*
 * Tracks grove picnics as receipts: Begin opens one in-progress session, ShareMeal and
 * ShareActivity fill it in, and Finish moves it into the completed visits. Only the first and the
 * latest completed visits are kept, while completedVisits counts them all. Every mutator works on
 * the open session and requires the same company and a day no earlier than its last action, and
 * Begin also requires IsValidFor against a restoration state whose first completed stage bounds
 * all picnic days.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DradeRa.Community
{
    /// <summary>
    /// Shared visits to the restored grove: sharing a meal, then small chosen
    /// activities. Per-member memories live in HavenOccasionsState's compact
    /// memory record; this receipt tracks the collective arc only.
    /// </summary>
    [System.Serializable]
    public sealed class HavenIslandPicnicState
    {
        /// <summary>
        /// startedDay is when the session opened, day is the latest action and later the finish
        /// day, activities is a bitmask of shared activities, and mealDay stays -1 until a meal is
        /// shared.
        /// </summary>
        [System.Serializable]
        private sealed class Receipt
        {
            public int startedDay;
            public int day;
            public int company;
            public int activities;
            public int mealDay = -1;
        }

        [SerializeField] private int completedVisits;
        /// <summary>
        /// sessions holds at most one open receipt; visits holds the first completed visit and the
        /// most recent one.
        /// </summary>
        [SerializeField] private List<Receipt> sessions;
        [SerializeField] private List<Receipt> visits;

        public static HavenIslandPicnicState Create() =>
            new HavenIslandPicnicState
            {
                sessions = new List<Receipt>(),
                visits = new List<Receipt>()
            };

        /// <summary>
        /// Treated as no session unless exactly one receipt is present, so a list with extra
        /// entries reads as inactive.
        /// </summary>
        private Receipt Session => sessions is { Count: 1 } ? sessions[0] : null;

        public bool Active => Session != null;
        public bool MealShared => Active && Session.mealDay >= 0;
        public int MealDay => Session?.mealDay ?? -1;

        /// <summary>
        /// Counts all set bits of the company including bit 0, for example 0x0B costs 3; it is 0
        /// with no session or after the meal is shared.
        /// </summary>
        public int MealCost
        {
            get
            {
                if (!Active || MealShared)
                {
                    return 0;
                }
                int bits = 0;
                for (int bit = 0; bit <= 7; bit++)
                {
                    if ((Company & (1 << bit)) != 0)
                    {
                        bits++;
                    }
                }
                return bits;
            }
        }

        public int Company => Session?.company ?? 0;
        public int Activities => Session?.activities ?? 0;
        public int LastActionDay => Session?.day ?? -1;
        public int CompletedVisits => completedVisits;
        public int FirstDay => visits is { Count: > 0 } ? visits[0].day : -1;
        public int LastDay => visits is { Count: > 0 }
            ? visits[visits.Count - 1].day : -1;
        public int FirstCompany => visits is { Count: > 0 }
            ? visits[0].company : 0;
        public int LastCompany => visits is { Count: > 0 }
            ? visits[visits.Count - 1].company : 0;
        public int FirstActivities => visits is { Count: > 0 }
            ? visits[0].activities : 0;
        public int LastActivities => visits is { Count: > 0 }
            ? visits[visits.Count - 1].activities : 0;

        /// <summary>
        /// Like the meeting's company rule but with at least one of bits 1–7 required, so 0x01 on
        /// its own fails while 0x03 passes.
        /// </summary>
        public static bool SupportedCompany(int company)
        {
            if ((company & 0x01) == 0 ||
                (company & ~0xff) != 0)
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

            return count > 0 && count <= 3;
        }

        /// <summary>
        /// Activity bit 0x01 is always offered; the others depend on members present, e.g. company
        /// 0x25 (bits 0, 2, 5) offers 0x07, and the 0x0a test means either bit 1 or bit 3 adds
        /// 0x08. ShareActivity maps an activity value n to bit n of this mask.
        /// </summary>
        public static int OfferedActivities(int company)
        {
            if (!SupportedCompany(company))
            {
                return 0;
            }

            int bits = 0x01;
            if ((company & 0x20) != 0)
            {
                bits |= 0x02;
            }
            if ((company & 0x04) != 0)
            {
                bits |= 0x04;
            }
            if ((company & 0x0a) != 0)
            {
                bits |= 0x08;
            }

            return bits;
        }

        /// <summary>
        /// Checks one receipt's ranges: started no earlier than the restoration, meal inside the
        /// start-to-last-action span or -1, and activities only among those offered; complete
        /// additionally requires a meal and at least one activity.
        /// </summary>
        static bool ValidReceipt(Receipt receipt, int restoredDay, bool complete)
        {
            return receipt != null &&
                   SupportedCompany(receipt.company) &&
                   receipt.startedDay >= restoredDay &&
                   receipt.day >= receipt.startedDay &&
                   receipt.mealDay >= -1 &&
                   (receipt.mealDay == -1 ||
                    (receipt.mealDay >= receipt.startedDay &&
                     receipt.mealDay <= receipt.day)) &&
                   receipt.activities >= 0 &&
                   (receipt.activities &
                    ~OfferedActivities(receipt.company)) == 0 &&
                   (!complete ||
                    (receipt.mealDay >= 0 && receipt.activities != 0));
        }

        public bool IsValidFor(HavenIslandRestorationState restoration)
        {
            // The kept visit count must equal min(completedVisits, 2), so five completed visits
            // must keep exactly two receipts.
            if (restoration == null || sessions == null || visits == null ||
                sessions.Count > 1 || completedVisits < 0 ||
                visits.Count != (completedVisits == 0 ? 0
                    : completedVisits == 1 ? 1 : 2))
            {
                return false;
            }

            // Before any restoration stage, the picnic must be completely empty.
            if (restoration.CompletedCount <= 0)
            {
                return sessions.Count == 0 && visits.Count == 0 &&
                       completedVisits == 0;
            }

            int restoredDay = restoration.FirstDay;
            foreach (Receipt session in sessions)
            {
                if (!ValidReceipt(session, restoredDay, false))
                {
                    return false;
                }
            }
            foreach (Receipt visit in visits)
            {
                if (!ValidReceipt(visit, restoredDay, true))
                {
                    return false;
                }
            }

            // The second kept visit cannot start before the first one ended.
            if (visits.Count == 2 &&
                visits[1].startedDay < visits[0].day)
            {
                return false;
            }
            // An open session cannot start before the latest visit's day; LastDay is -1 with no
            // visits, so then any session passes.
            return !Active || Session.startedDay >= LastDay;
        }

        /// <summary>Opens or returns to the current grove picnic.</summary>
        public bool Begin(
            int day,
            int company,
            HavenIslandRestorationState restoration)
        {
            if (!IsValidFor(restoration) || restoration.CompletedCount == 0 ||
                !SupportedCompany(company) || day < restoration.FirstDay ||
                day < LastDay)
            {
                return false;
            }

            // Returning to an open session changes nothing and succeeds only for the same company
            // on a day no earlier than its last action.
            if (Active)
            {
                return company == Company && day >= LastActionDay;
            }

            sessions.Add(new Receipt
            {
                startedDay = day,
                day = day,
                company = company
            });
            return true;
        }

        public bool CanShareMeal(int day, int company)
        {
            return Active && company == Company && day >= LastActionDay &&
                   !MealShared;
        }

        public bool ShareMeal(int day, int company)
        {
            if (!CanShareMeal(day, company))
            {
                return false;
            }

            Session.mealDay = day;
            Session.day = day;
            return true;
        }

        public bool ShareActivity(
            HavenPicnicActivity activity,
            int day,
            int company)
        {
            if (!Active || company != Company || day < LastActionDay ||
                !System.Enum.IsDefined(typeof(HavenPicnicActivity), activity))
            {
                return false;
            }

            int bit = 1 << (int)activity;
            if ((OfferedActivities(company) & bit) == 0 ||
                (Activities & bit) != 0)
            {
                return false;
            }

            // Records the activity and moves the last action day forward, which bounds later
            // actions and the finish day.
            Session.activities |= bit;
            Session.day = day;
            return true;
        }

        public bool CanFinish(int day, int company)
        {
            // The int.MaxValue bound keeps completedVisits++ in Finish from overflowing.
            return Active && company == Company && day >= LastActionDay &&
                   MealShared && Activities != 0 &&
                   completedVisits < int.MaxValue;
        }

        public bool Finish(int day, int company)
        {
            if (!CanFinish(day, company))
            {
                return false;
            }

            Receipt completed = Session;
            completed.day = day;
            // The first two finishes append; each later one overwrites index 1, so index 0 remains
            // the very first visit.
            if (visits.Count < 2)
            {
                visits.Add(completed);
            }
            else
            {
                visits[1] = completed;
            }
            sessions.Clear();
            completedVisits++;
            return true;
        }
    }
}
