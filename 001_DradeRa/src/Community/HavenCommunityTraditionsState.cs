/*
 * Keeps the shared meal after an overnight visit, a one-time choice of first tradition made that
 * same day, and one running record for each tradition kind remembered later. Every call takes the
 * invitation day from the caller and first runs IsValidFor with it, so the state is always judged
 * against the visit it follows. Actions only move forward in time: RecordMeal and Remember refuse
 * a day before LastActionDay, the latest day any part has recorded. The order is RecordMeal, then
 * Choose on the meal day, then Remember calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DradeRa.Community
{
    /// <summary>Post-overnight shared meal, the first chosen tradition and each remembered one.</summary>
    [Serializable]
    public sealed class HavenCommunityTraditionsState
    {
        public static HavenCommunityTraditionsState Create() =>
            new HavenCommunityTraditionsState();

        /// <summary>
        /// Until chosen is set, chosenDay is -1, chosenCompany is 0 and no visit records may exist.
        /// </summary>
        [SerializeField] private bool chosen;
        [SerializeField] private HavenCommunityTradition firstTradition;
        [SerializeField] private int chosenDay = -1;
        [SerializeField] private int chosenCompany;
        /// <summary>
        /// A mealDay of -1 means no meal has been recorded, and mealCompany must then be 0.
        /// </summary>
        [SerializeField] private int mealDay = -1;
        [SerializeField] private int mealCompany;
        /// <summary>
        /// Holds at most three records, one per kind, as IsValidFor requires.
        /// </summary>
        [SerializeField] private List<Visit> visits = new List<Visit>();

        [Serializable]
        private sealed class Visit
        {
            public HavenCommunityTradition kind;
            public int count;
            public int firstDay;
            public int latestDay;
            public int firstCompany;
            public int latestCompany;
        }

        public bool Chosen => chosen;
        public HavenCommunityTradition FirstTradition => firstTradition;
        public int ChosenDay => chosenDay;
        public int ChosenCompany => chosenCompany;
        public int MealDay => mealDay;
        public int MealCompany => mealCompany;
        public int EstablishedCount => visits.Count;
        /// <summary>
        /// Returns the latest day across the meal, the choice and all records, or -1 when nothing
        /// is recorded; DefaultIfEmpty keeps Max from throwing on an empty list.
        /// </summary>
        public int LastActionDay => Math.Max(Math.Max(mealDay, chosenDay), visits.Select(v => v.latestDay).DefaultIfEmpty(-1).Max());
        /// <summary>
        /// SingleOrDefault throws if two records share a kind, which IsValidFor's distinct-kind
        /// check rules out. A missing kind reads 0 here, -1 for the day getters and 0 for the
        /// company getters.
        /// </summary>
        public int Count(HavenCommunityTradition kind) => visits.SingleOrDefault(v => v.kind == kind)?.count ?? 0;
        public int FirstDay(HavenCommunityTradition kind) => visits.SingleOrDefault(v => v.kind == kind)?.firstDay ?? -1;
        public int LatestDay(HavenCommunityTradition kind) => visits.SingleOrDefault(v => v.kind == kind)?.latestDay ?? -1;
        public int FirstCompany(HavenCommunityTradition kind) => visits.SingleOrDefault(v => v.kind == kind)?.firstCompany ?? 0;
        public int LatestCompany(HavenCommunityTradition kind) => visits.SingleOrDefault(v => v.kind == kind)?.latestCompany ?? 0;

        /// <summary>A stored companion set: bit 0 plus at least one other, within eight bits.</summary>
        public static bool ValidCompany(int company) =>
            company > 1 && company <= 0xFF && (company & 1) != 0;

        private static bool Defined(HavenCommunityTradition kind) => Enum.IsDefined(typeof(HavenCommunityTradition), kind);
        /// <summary>
        /// HavenMeal accepts any stored company. Other kinds need a party of 2 to 4 members, and
        /// DawnBreakfast also needs bit 5 (value 32), matching
        /// HavenCampVisitState.ValidBreakfastParty.
        /// </summary>
        private static bool CompanyFor(HavenCommunityTradition kind, int company) =>
            ValidCompany(company)
            && (kind == HavenCommunityTradition.HavenMeal || HavenCampVisitState.ValidParty(company))
            && (kind != HavenCommunityTradition.DawnBreakfast || (company & 32) != 0);

        /// <summary>
        /// A record's count cannot exceed its span of days, e.g. days 2 to 4 allow three; the long
        /// arithmetic keeps that span from overflowing int.
        /// </summary>
        public bool IsValidFor(int invitationDay) =>
            visits != null && visits.Count <= 3 && Defined(firstTradition)
            && (mealDay == -1 ? mealCompany == 0
                : invitationDay >= 0 && mealDay >= invitationDay && ValidCompany(mealCompany))
            && (chosen
                ? mealDay >= chosenDay && chosenDay >= invitationDay && invitationDay >= 0 && ValidCompany(chosenCompany)
                : chosenDay == -1 && chosenCompany == 0 && visits.Count == 0 && firstTradition == HavenCommunityTradition.DawnBreakfast)
            && visits.All(v => v != null && Defined(v.kind) && v.count > 0
                && v.firstDay >= chosenDay && v.latestDay >= v.firstDay
                && v.count <= (long)v.latestDay - v.firstDay + 1
                && CompanyFor(v.kind, v.firstCompany) && CompanyFor(v.kind, v.latestCompany)
                && (v.count != 1 || (v.firstDay == v.latestDay && v.firstCompany == v.latestCompany)))
            && visits.Select(v => v.kind).Distinct().Count() == visits.Count;

        public bool RecordMeal(int day, int company, int invitationDay)
        {
            // Rejects an exact repeat of the stored meal; a different company on the same day, or
            // any later day, replaces it.
            if (!IsValidFor(invitationDay) || invitationDay < 0 || day < invitationDay || day < LastActionDay
                || !ValidCompany(company) || (day == mealDay && company == mealCompany)) return false;
            mealDay = day; mealCompany = company;
            return true;
        }

        /// <summary>
        /// The chosen company must be a subset of the meal's: meal 35 (bits 0, 1, 5) admits 3 but
        /// not 5, since 5 &amp; 35 is 1.
        /// </summary>
        public bool CanChoose(HavenCommunityTradition kind, int day, int company, int invitationDay) =>
            IsValidFor(invitationDay) && !chosen && Defined(kind) && mealDay == day && ValidCompany(company) && (company & mealCompany) == company;

        public bool Choose(HavenCommunityTradition kind, int day, int company, int invitationDay)
        {
            if (!CanChoose(kind, day, company, invitationDay)) return false;
            // The choice is one-time: chosen stays true, so CanChoose refuses every later call.
            chosen = true; firstTradition = kind; chosenDay = day; chosenCompany = company;
            return true;
        }

        public bool Remember(HavenCommunityTradition kind, int day, int company, int invitationDay)
        {
            // Needs a prior choice, but accepts any defined kind, not only the first tradition.
            if (!IsValidFor(invitationDay) || !chosen || !Defined(kind) || day < LastActionDay || !CompanyFor(kind, company)) return false;
            var existing = visits.SingleOrDefault(v => v.kind == kind);
            // Each kind is recorded at most once per day and strictly after its previous entry; a
            // count at int.MaxValue stops instead of wrapping.
            if (existing != null && (day <= existing.latestDay || existing.count == int.MaxValue)) return false;
            if (existing == null)
            {
                // A new record takes its first day and company from this call, and the shared line
                // below then sets the latest ends and brings count to 1.
                existing = new Visit { kind = kind, firstDay = day, firstCompany = company };
                visits.Add(existing);
            }
            existing.latestDay = day; existing.latestCompany = company; ++existing.count;
            return true;
        }
    }
}
