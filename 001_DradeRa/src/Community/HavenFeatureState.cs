/*
 * Tracks two community quests as serializable state: outings that run from a request through a
 * keeper choice, one proven shared meal and then repeated planned, paid and completed trips, and a
 * family gift built from favours. Groups of people are carried as 8-bit masks in which a friend's
 * bit is 1 << its enum value. Each mutating method checks its guard first and returns false
 * without changing anything when it fails. Every outing method, and the gift's Ask, also reruns
 * the whole-state validity check, so a broken saved state refuses further progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DradeRa.Community
{
    // Progress of the outings: a request, a chosen keeper, one recorded shared
    // meal as proof of care, then planned outings that are paid by a shared meal
    // on the planned day and completed on the return home.
    [Serializable]
    public sealed class HavenFernOutingState
    {
        /// <summary>
        /// IsValid accepts only version 1.
        /// </summary>
        [SerializeField] private int version = 1;
        /// <summary>
        /// Day fields use -1 to mean "not yet". Real days are 0 or more, since Ask rejects negative
        /// days.
        /// </summary>
        [SerializeField] private int askedDay = -1;
        /// <summary>
        /// Mask of who ate the care meal. It must have bit 7 and the keeper's bit set, and later
        /// keeper changes are limited to people in it.
        /// </summary>
        [SerializeField] private int careCompany;
        /// <summary>
        /// Snapshot of the keeper at the time care was recorded, kept even if ChooseKeeper later
        /// switches to another diner.
        /// </summary>
        [SerializeField] private HavenFriend careKeeper;
        /// <summary>
        /// While this is false, IsValid requires keeper to still equal HavenFriend.Midnight.
        /// </summary>
        [SerializeField] private bool keeperChosen;
        [SerializeField] private int careDay = -1;
        [SerializeField] private bool planned;
        /// <summary>
        /// Survives ClearPlan, so the same keeper carries over to every later outing.
        /// </summary>
        [SerializeField] private HavenFriend keeper;
        [SerializeField] private HavenFernDestination destination;
        [SerializeField] private int plannedDay = -1;
        [SerializeField] private int company;
        [SerializeField] private int mealDay = -1;
        [SerializeField] private int completedOutings;
        /// <summary>
        /// The first* and last* fields snapshot completed outings. first* is written only once, and
        /// last* on every ReturnHome.
        /// </summary>
        [SerializeField] private int firstDay = -1;
        [SerializeField] private int lastDay = -1;
        [SerializeField] private int firstCompany;
        [SerializeField] private int lastCompany;
        [SerializeField] private HavenFernDestination firstDestination;
        [SerializeField] private HavenFernDestination lastDestination;

        public static HavenFernOutingState Create() => new HavenFernOutingState();

        public bool Asked => askedDay >= 0;
        public bool KeeperChosen => keeperChosen;
        public HavenFriend Keeper => keeper;
        public bool CareProven => careDay >= 0;
        public int CareDay => careDay;
        public bool Planned => planned;
        public HavenFernDestination Destination => destination;
        public int PlannedDay => plannedDay;
        public int Company => company;
        public bool HasPaidMeal => mealDay >= 0;
        /// <summary>
        /// One meal per member of the planned party. For example, company 131 (bits 0, 1 and 7)
        /// costs 3.
        /// </summary>
        public int MealCost => planned ? Bits(company) : 0;
        public int CompletedOutings => completedOutings;
        public int FirstDay => firstDay;
        public int LastDay => lastDay;
        public int FirstCompany => firstCompany;
        public int LastCompany => lastCompany;
        public HavenFernDestination LastDestination => lastDestination;

        /// <summary>
        /// A keeper must be a defined friend other than value 0 and other than Fern.
        /// </summary>
        private static bool KeeperValid(HavenFriend friend) =>
            Enum.IsDefined(typeof(HavenFriend), friend) &&
            friend != 0 &&
            friend != HavenFriend.Fern;
        private static bool PlaceValid(HavenFernDestination place) =>
            Enum.IsDefined(typeof(HavenFernDestination), place);
        /// <summary>
        /// Counts set bits among the low eight only. Any higher bits are ignored.
        /// </summary>
        private static int Bits(int mask)
        {
            int count = 0;
            for (int i = 0; i < 8; i++)
            {
                if ((mask & (1 << i)) != 0)
                {
                    count++;
                }
            }
            return count;
        }
        /// <summary>
        /// A party must have both bit 0 and bit 7 set (129) and at most four members. For example,
        /// 131 passes with three, while 130 fails because it lacks bit 0.
        /// </summary>
        private static bool CompanyValid(int mask) =>
            mask > 0 && mask < 256 && (mask & 129) == 129 &&
            Bits(mask) <= 4;

        /// <summary>
        /// Checks every field against the others. The keeper is always excluded from a planned
        /// party but must be in the care meal. A new plan must fall after the last completed day,
        /// so outings get strictly later days. Because of that, completedOutings can be at most
        /// lastDay - firstDay + 1: first day 3 and last day 5 allow at most 3. The check uses long
        /// so that the subtraction cannot overflow.
        /// </summary>
        public bool IsValid =>
            version == 1 &&
            askedDay >= -1 &&
            careDay >= -1 &&
            completedOutings >= 0 &&
            PlaceValid(destination) &&
            PlaceValid(firstDestination) &&
            PlaceValid(lastDestination) &&
            (keeperChosen ? Asked && KeeperValid(keeper) : keeper == HavenFriend.Midnight) &&
            (CareProven
                ? Asked && keeperChosen && careDay >= askedDay &&
                  (careCompany & (1 << (int)keeper)) != 0 &&
                  KeeperValid(careKeeper) &&
                  careCompany > 0 && careCompany < 256 &&
                  (careCompany & 128) != 0 &&
                  (careCompany & (1 << (int)careKeeper)) != 0
                : careCompany == 0 && careKeeper == HavenFriend.Midnight) &&
            (planned
                ? CareProven && keeperChosen && plannedDay >= careDay && plannedDay > lastDay &&
                  CompanyValid(company) &&
                  (company & (1 << (int)keeper)) == 0 &&
                  (mealDay == -1 || mealDay == plannedDay)
                : plannedDay == -1 && company == 0 && mealDay == -1) &&
            (completedOutings == 0
                ? firstDay == -1 && lastDay == -1 && firstCompany == 0 &&
                  lastCompany == 0
                : CareProven && firstDay >= careDay && lastDay >= firstDay &&
                  CompanyValid(firstCompany) && CompanyValid(lastCompany) &&
                  (completedOutings == 1
                      ? firstDay == lastDay && firstCompany == lastCompany &&
                        firstDestination == lastDestination
                      : lastDay > firstDay) &&
                  completedOutings <= (long)lastDay - firstDay + 1L);

        /// <summary>
        /// A request can be made only once, and it fixes the earliest day care can be recorded.
        /// </summary>
        public bool Ask(int day)
        {
            if (!IsValid || Asked || day < 0) return false;
            askedDay = day;
            return true;
        }
        /// <summary>
        /// The keeper can change any time before a plan exists. Once care is proven, only someone
        /// present at the care meal qualifies.
        /// </summary>
        public bool CanChooseKeeper(HavenFriend friend) =>
            IsValid && Asked && !planned && KeeperValid(friend) &&
            (!CareProven || (careCompany & (1 << (int)friend)) != 0);
        public bool ChooseKeeper(HavenFriend friend)
        {
            if (!CanChooseKeeper(friend)) return false;
            keeper = friend;
            keeperChosen = true;
            return true;
        }

        /// <summary>
        /// Records the single care meal. The diners must include bit 7 and the current keeper, but
        /// unlike a planned party, there is no member limit and bit 0 is not needed.
        /// </summary>
        public bool RecordSharedCare(int day, int actualMealCompany)
        {
            if (!IsValid || !keeperChosen || CareProven || day < askedDay ||
                actualMealCompany <= 0 || actualMealCompany >= 256 ||
                (actualMealCompany & 128) == 0 ||
                (actualMealCompany & (1 << (int)keeper)) == 0) return false;
            careDay = day;
            careCompany = actualMealCompany;
            careKeeper = keeper;
            return true;
        }

        /// <summary>
        /// Needs proven care, and the day must be on or after the care day and strictly after the
        /// last completed outing. The keeper stays home, so their bit must be absent from the
        /// party.
        /// </summary>
        public bool Plan(
            HavenFernDestination place,
            int day,
            int party)
        {
            if (!IsValid || planned || !CareProven || !keeperChosen ||
                !PlaceValid(place) ||
                day < careDay || day <= lastDay ||
                !CompanyValid(party) || (party & (1 << (int)keeper)) != 0) return false;
            planned = true;
            destination = place;
            plannedDay = day;
            company = party;
            mealDay = -1;
            return true;
        }

        /// <summary>
        /// Payment must happen exactly on the planned day and with exactly the planned party mask.
        /// Any other party is refused rather than adjusted.
        /// </summary>
        public bool ShareMeal(int day, int party)
        {
            if (!IsValid || !planned || HasPaidMeal || day != plannedDay ||
                party != company) return false;
            mealDay = day;
            return true;
        }

        /// <summary>
        /// Completes the paid outing on the meal day or later. The int.MaxValue guard stops the
        /// counter from wrapping negative, which IsValid would then reject.
        /// </summary>
        public bool ReturnHome(int day)
        {
            if (!IsValid || !planned || !HasPaidMeal || day < mealDay ||
                completedOutings == int.MaxValue) return false;
            // The first completion also sets the first* snapshot. For a single outing, IsValid
            // then expects first* and last* to match.
            if (completedOutings == 0)
            {
                firstDay = day;
                firstCompany = company;
                firstDestination = destination;
            }
            completedOutings++;
            lastDay = day;
            lastCompany = company;
            lastDestination = destination;
            ClearPlan();
            return true;
        }

        /// <summary>
        /// Only an unpaid plan can be dropped. Once the meal is shared, ReturnHome is the only way
        /// out.
        /// </summary>
        public bool CancelUnpaid()
        {
            if (!IsValid || !planned || HasPaidMeal) return false;
            ClearPlan();
            return true;
        }

        /// <summary>
        /// Destination is left in place, but IsValid still accepts it because it stays a defined
        /// value.
        /// </summary>
        private void ClearPlan()
        {
            planned = false;
            plannedDay = -1;
            company = 0;
            mealDay = -1;
        }
    }

    // Favours asked of individual friends. Once two of them are shared, the
    // gift can be revealed before the whole family and later received.
    [Serializable]
    public sealed class HavenFamilyGiftState
    {
        /// <summary>
        /// Reveal needs at least this many favours shared, not just asked.
        /// </summary>
        public const int FavoursToReveal = 2;
        /// <summary>
        /// All eight bits set, meaning everyone must be present to reveal or receive.
        /// </summary>
        public const int WholeFamily = 255;

        /// <summary>
        /// Holds at most one entry per friend and no more than seven in total. Create supplies an
        /// empty list, and IsValidFor fails while this is null.
        /// </summary>
        [SerializeField] private List<Favour> favours;
        [SerializeField] private int revealedDay = -1;
        [SerializeField] private int receivedDay = -1;

        public static HavenFamilyGiftState Create() => new HavenFamilyGiftState
        {
            favours = new List<Favour>(),
        };

        public bool Started => favours != null && favours.Count > 0;
        public bool Revealed => revealedDay >= 0;
        public bool Received => receivedDay >= 0;
        public int RevealedDay => revealedDay;
        public int ReceivedDay => receivedDay;
        public int SharedFavours => favours == null
            ? 0
            : favours.Count(f => f != null && f.sharedDay >= 0);
        /// <summary>
        /// The latest day anything happened. Every later action must be on or after it, so recorded
        /// days never go backwards.
        /// </summary>
        public int LastActionDay =>
            Math.Max(
                Math.Max(revealedDay, receivedDay),
                favours == null || favours.Count == 0
                    ? -1
                    : favours.Max(f => f == null
                        ? -1
                        : Math.Max(f.askedDay, f.sharedDay)));
        /// <summary>
        /// ORs together the bits of friends whose favour is shared. For example, friends 2 and 5
        /// give 4 | 32 = 36.
        /// </summary>
        public int HelpingFriends => favours == null
            ? 0
            : favours.Where(f => f != null && f.sharedDay >= 0)
                .Aggregate(0, (mask, f) => mask | (1 << (int)f.friend));

        /// <summary>
        /// Excludes value 0, so a favour friend never owns bit 0.
        /// </summary>
        private static bool Friend(HavenFriend friend) =>
            friend != 0 &&
            Enum.IsDefined(typeof(HavenFriend), friend);

        public bool HasRequest(HavenFriend friend) =>
            Friend(friend) &&
            favours != null && favours.Any(f => f != null && f.friend == friend);
        public bool HasSharedFavour(HavenFriend friend) =>
            Friend(friend) &&
            favours != null &&
            favours.Any(f => f != null && f.friend == friend && f.sharedDay >= 0);
        /// <summary>
        /// Returns -1 when there is no request. FavourDay also returns -1 for a request that has
        /// not yet been shared.
        /// </summary>
        public int RequestDay(HavenFriend friend) =>
            favours?.FirstOrDefault(f => f != null && f.friend == friend)?.askedDay
            ?? -1;
        public int FavourDay(HavenFriend friend) =>
            favours?.FirstOrDefault(f => f != null && f.friend == friend)?.sharedDay
            ?? -1;

        /// <summary>
        /// Validates against the day of shared history. Below 0, nothing may have started.
        /// Otherwise no favour may predate it, a reveal needs two shared favours and must come no
        /// earlier than any favour day, and receiving needs an earlier or same-day reveal.
        /// </summary>
        public bool IsValidFor(int sharedHistoryDay) =>
            favours != null && favours.Count <= 7 &&
            revealedDay >= -1 && receivedDay >= -1 &&
            !favours.Any(f =>
                f == null || !Friend(f.friend) ||
                f.askedDay < 0 || f.sharedDay < -1 ||
                (f.sharedDay >= 0 && f.sharedDay < f.askedDay)) &&
            favours.Select(f => f.friend).Distinct().Count() == favours.Count &&
            (sharedHistoryDay >= 0
                ? !favours.Any(f => f.askedDay < sharedHistoryDay) &&
                  (!Revealed ||
                    (SharedFavours >= FavoursToReveal &&
                     revealedDay >= (favours.Count == 0
                         ? -1
                         : favours.Max(f => Math.Max(f.askedDay, f.sharedDay))))) &&
                  (!Received || (Revealed && revealedDay <= receivedDay))
                : !Started && !Revealed && !Received);

        /// <summary>
        /// New requests close once the gift is revealed, and each friend can be asked only once.
        /// </summary>
        public bool CanAsk(
            HavenFriend friend,
            int day,
            int sharedHistoryDay) =>
            IsValidFor(sharedHistoryDay) &&
            sharedHistoryDay >= 0 && day >= sharedHistoryDay &&
            day >= LastActionDay && Friend(friend) && !Revealed &&
            !HasRequest(friend);

        public bool Ask(
            HavenFriend friend,
            int day,
            int sharedHistoryDay)
        {
            if (!CanAsk(friend, day, sharedHistoryDay)) return false;
            favours.Add(new Favour { friend = friend, askedDay = day });
            return true;
        }

        /// <summary>
        /// The meeting must be exactly bit 0 plus the friend. For friend value 3 that is 1 | 8 = 9,
        /// and any extra person refuses it. This path does not rerun IsValidFor.
        /// </summary>
        public bool ShareFavour(HavenFriend friend, int day, int company)
        {
            if (!Friend(friend) || Revealed || day < LastActionDay ||
                !HasRequest(friend) || HasSharedFavour(friend) ||
                company != (1 | (1 << (int)friend))) return false;
            favours.Single(f => f.friend == friend).sharedDay = day;
            return true;
        }

        /// <summary>
        /// Both Reveal and Receive require the whole family, and neither reruns IsValidFor.
        /// </summary>
        public bool CanReveal(int day, int company) =>
            Started && !Revealed && SharedFavours >= FavoursToReveal &&
            day >= LastActionDay && company == WholeFamily;

        public bool Reveal(int day, int company)
        {
            if (!CanReveal(day, company)) return false;
            revealedDay = day;
            return true;
        }

        public bool CanReceive(int day, int company) =>
            Revealed && !Received && day >= LastActionDay &&
            company == WholeFamily;

        public bool Receive(int day, int company)
        {
            if (!CanReceive(day, company)) return false;
            receivedDay = day;
            return true;
        }

        [Serializable]
        private sealed class Favour
        {
            public HavenFriend friend;
            /// <summary>
            /// A sharedDay of -1 means asked but not yet shared.
            /// </summary>
            public int askedDay; public int sharedDay = -1;
        }
    }
}
