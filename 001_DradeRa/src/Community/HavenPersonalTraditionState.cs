/*
 * Records one personal tradition as a forward-only progression: a listening day, then a chosen
 * form on a later or equal day, then yearly visits, each with a company bit mask. Every mutator
 * first checks IsValid, so a deserialized record that breaks the rules refuses all further
 * changes. Calls must come in the order Listen, Choose, then any number of Remember calls, each in
 * a later year. The first visit fixes the First* fields, and each visit overwrites the Last*
 * fields and increments the count.
 */
using System;
using UnityEngine;
namespace DradeRa.Community
{
    [Serializable] public sealed class HavenPersonalTraditionState
    {
        [SerializeField] private int version = 1;
        /// <summary>
        /// A value of -1 means the step has not happened yet, and the Listened, Chosen and visit
        /// checks test for a value of 0 or more.
        /// </summary>
        [SerializeField] private int listenedDay = -1, chosenDay = -1, firstDay = -1, lastDay = -1;
        [SerializeField] private HavenPersonalTradition choice;
        /// <summary>
        /// These fields stay 0 until the first Remember call; IsValid requires exactly that while
        /// Visits is 0.
        /// </summary>
        [SerializeField] private int firstYear, lastYear, firstCompany, lastCompany, visits;
        public static HavenPersonalTraditionState Create() { return new HavenPersonalTraditionState(); }
        public bool Listened { get { return listenedDay >= 0; } } public bool Chosen { get { return chosenDay >= 0; } } public bool Completed { get { return visits > 0; } }
        public int ListenedDay { get { return listenedDay; } } public int ChosenDay { get { return chosenDay; } } public HavenPersonalTradition Choice { get { return choice; } }
        public int FirstDay { get { return firstDay; } } public int LastDay { get { return lastDay; } } public int FirstYear { get { return firstYear; } } public int LastYear { get { return lastYear; } }
        public int FirstCompany { get { return firstCompany; } } public int LastCompany { get { return lastCompany; } } public int Visits { get { return visits; } }
        /// <summary>
        /// The mask must have bits 0 and 3 set and no bit above 7. The bit count is then limited by
        /// the current choice: QuietOuting allows at most 4 and WelcomeGathering needs at least 3.
        /// Mask 9 has two bits, so it passes for QuietOuting and fails for WelcomeGathering.
        /// </summary>
        private bool Company(int mask)
        {
            if ((mask & 9) != 9 || (mask & ~255) != 0) return false;
            int n = 0; for (int i = 0; i < 8; i++) if ((mask & (1 << i)) != 0) n++;
            return (choice != HavenPersonalTradition.QuietOuting || n <= 4) && (choice != HavenPersonalTradition.WelcomeGathering || n >= 3);
        }
        public bool IsValid
        {
            get
            {
                if (version != 1 || listenedDay < -1) return false;
                if (Chosen)
                {
                    if (!Listened || chosenDay < listenedDay || !Enum.IsDefined(typeof(HavenPersonalTradition), choice) || choice == HavenPersonalTradition.Unchosen) return false;
                }
                else if (chosenDay != -1 || choice != HavenPersonalTradition.Unchosen) return false;
                // Before any visit, every visit field must still hold its default.
                if (!Completed) return visits == 0 && firstDay == -1 && lastDay == -1 && firstYear == 0 && lastYear == 0 && firstCompany == 0 && lastCompany == 0;
                // Visits are limited to one per year. The long cast keeps lastYear - firstYear + 1
                // from overflowing. For years 1 to 3 at most 3 visits pass, and a single visit
                // must have matching first and last values.
                return Chosen && firstDay >= chosenDay && lastDay >= firstDay && firstYear >= 1 && lastYear >= firstYear && visits >= 1 && visits <= (long)lastYear - firstYear + 1
                    && Company(firstCompany) && Company(lastCompany) && (visits != 1 || (firstDay == lastDay && firstYear == lastYear && firstCompany == lastCompany)) && (visits <= 1 || lastYear > firstYear);
            }
        }
        public bool Listen(int day) { if (!IsValid || Listened || day < 0) return false; listenedDay = day; return true; }
        public bool Choose(HavenPersonalTradition form, int day) { if (!IsValid || !Listened || Chosen || day < listenedDay || !Enum.IsDefined(typeof(HavenPersonalTradition), form) || form == HavenPersonalTradition.Unchosen) return false; choice = form; chosenDay = day; return true; }
        /// <summary>
        /// The year must be strictly after lastYear, which is 0 before the first visit, so year 1
        /// or later passes. The day may not go earlier than the choice day or the last visit day.
        /// </summary>
        public bool CanRemember(int year, int day, int company) { return IsValid && Chosen && year >= 1 && year > lastYear && day >= chosenDay && day >= lastDay && visits < int.MaxValue && Company(company); }
        public bool Remember(int year, int day, int company)
        { if (!CanRemember(year, day, company)) return false; if (!Completed) { firstDay = day; firstYear = year; firstCompany = company; } lastDay = day; lastYear = year; lastCompany = company; visits++; return true; }
    }
}
