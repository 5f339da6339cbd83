/*
 * Tracks gift-making progress as serializable state: a Gale birthday that steps through fixed
 * phases and records its first and latest completions, a chosen journey with its party, four
 * material counts, conversation and interest bitmasks, once-per-day shore and wind-flower
 * gathering, and at most one crafted present. Most mutators return false and change nothing when a
 * step is out of order or a limit is hit. IsValid re-checks these rules together. Gathering raises
 * materials through Collect, and Craft spends them by RecipeAmount into the carried slot. HandOver
 * empties that slot for the next present, and Create supplies the array and list the other members
 * index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DradeRa.Community
{
    [Serializable]
    public sealed class HavenGiftWorkshopState
    {
        /// <summary>
        /// These five fields describe the birthday in progress. While galeBirthdayPhase is None all
        /// of them are zero or None, and ClearUnpaidBirthday resets them together.
        /// </summary>
        [SerializeField] private GaleBirthdayPhase galeBirthdayPhase;
        [SerializeField] private int galeBirthdayYear;
        [SerializeField] private int galeBirthdayParty;
        [SerializeField] private HavenBirthdayPlace galeBirthdayPlace;
        [SerializeField] private int galeBirthdayStartedDay;
        /// <summary>
        /// The first completed birthday is written once, by CompleteGaleBirthday while
        /// firstGaleBirthdayYear is still 0, so a year of 0 means none has been completed.
        /// </summary>
        [SerializeField] private int firstGaleBirthdayYear;
        [SerializeField] private int firstGaleBirthdayDay;
        [SerializeField] private int firstGaleBirthdayParty;
        [SerializeField] private HavenBirthdayPlace firstGaleBirthdayPlace;
        [SerializeField] private GaleBirthdayRouteChoice firstGaleBirthdayRoute;
        /// <summary>
        /// The latest completed birthday is overwritten on each completion. Its year and day are
        /// the lower bounds a new BeginGaleBirthday must clear.
        /// </summary>
        [SerializeField] private int latestGaleBirthdayYear;
        [SerializeField] private int latestGaleBirthdayDay;
        [SerializeField] private int latestGaleBirthdayParty;
        [SerializeField] private HavenBirthdayPlace latestGaleBirthdayPlace;
        [SerializeField] private GaleBirthdayRouteChoice latestGaleBirthdayRoute;
        [SerializeField] private bool keeperOfferHeard;
        /// <summary>
        /// Bitmask indexed by HavenFriend value. IsValid allows only bits 1 to 7, and Midnight is
        /// never recorded.
        /// </summary>
        [SerializeField] private int journeyInterests;
        /// <summary>
        /// The first journey choice is written once and the latest on every accepted choice. A
        /// first destination of None means no choice yet, and then every journey field must be
        /// zero.
        /// </summary>
        [SerializeField] private HavenGiftJourneyDestination firstJourneyDestination;
        [SerializeField] private HavenGiftJourneyDestination latestJourneyDestination;
        [SerializeField] private int firstJourneyParty;
        [SerializeField] private int latestJourneyParty;
        [SerializeField] private int firstJourneyDay;
        [SerializeField] private int latestJourneyDay;

        /// <summary>
        /// Upper bound on each material count: Collect refuses at this value and IsValid rejects
        /// anything above it.
        /// </summary>
        public const int MaterialCapacity = 12;
        /// <summary>
        /// Counts indexed by HavenGiftMaterial's integer value, and IsValid requires exactly four
        /// entries.
        /// </summary>
        [SerializeField] private int[] materials;
        /// <summary>
        /// Bitmask by HavenFriend value with Midnight excluded; IsValid allows only bits 1 to 7.
        /// </summary>
        [SerializeField] private int belongingConversations;
        [SerializeField] private GaleGiftInterest galeInterests;
        /// <summary>
        /// Bitmask by HavenFriend value, set only for the four friends RecordGiftConversation maps
        /// to an interest.
        /// </summary>
        [SerializeField] private int giftConversations;
        [SerializeField] private bool gardenLearned;
        /// <summary>
        /// Holds at most one crafted present. Craft refuses while it is non-empty, and HandOver
        /// empties it.
        /// </summary>
        [SerializeField] private List<Present> carried;
        /// <summary>
        /// Day of the current shore outing, or -1 before any. shoreFinds marks places 0 to 2
        /// already decided on that day and shoreKept the subset that were kept; both reset when a
        /// new day starts.
        /// </summary>
        [SerializeField] private int shoreDay = -1;
        [SerializeField] private int shoreFinds;
        /// <summary>
        /// Becomes true at the first kept or left find, and nothing here sets it back.
        /// </summary>
        [SerializeField] private bool hasShoreOuting;
        [SerializeField] private int shoreKept;
        /// <summary>
        /// Wind flowers use the same per-day scheme: flowerDay is -1 until the first gather, and
        /// flowerPlaces marks which of places 0 and 1 were gathered on that day.
        /// </summary>
        [SerializeField] private int flowerDay = -1;
        /// <summary>
        /// This flag alone is not the discovery test, because WindFlowersDiscovered also counts
        /// gardenLearned.
        /// </summary>
        [SerializeField] private bool windFlowersDiscovered;
        [SerializeField] private bool gardenPlanted;
        [SerializeField] private int flowerPlaces;

        public GaleBirthdayPhase BirthdayPhase => galeBirthdayPhase;
        public int BirthdayYear => galeBirthdayYear;
        public int BirthdayParty => galeBirthdayParty;
        public HavenBirthdayPlace BirthdayPlace => galeBirthdayPlace;
        public int BirthdayStartedDay => galeBirthdayStartedDay;
        public int FirstBirthdayYear => firstGaleBirthdayYear;
        public int FirstBirthdayParty => firstGaleBirthdayParty;
        public HavenBirthdayPlace FirstBirthdayPlace => firstGaleBirthdayPlace;
        public GaleBirthdayRouteChoice FirstBirthdayRoute => firstGaleBirthdayRoute;
        public int LatestBirthdayYear => latestGaleBirthdayYear;
        public int LatestBirthdayParty => latestGaleBirthdayParty;
        public HavenBirthdayPlace LatestBirthdayPlace => latestGaleBirthdayPlace;
        public GaleBirthdayRouteChoice LatestBirthdayRoute => latestGaleBirthdayRoute;
        /// <summary>
        /// Counts every set bit from 0 to 7 of the party, including bit 0, which ValidJourneyParty
        /// does not count, and gives 0 when no birthday is under way. For example, a party mask of
        /// 0x2A (bits 1, 3 and 5) costs 3.
        /// </summary>
        public int BirthdayMealCost
        {
            get
            {
                if (galeBirthdayPhase == GaleBirthdayPhase.None)
                    return 0;
                int guests = 0;
                for (int bit = 0; bit <= 7; bit++)
                    if ((galeBirthdayParty & (1 << bit)) != 0)
                        guests++;
                return guests;
            }
        }

        /// <summary>
        /// A birthday party has to meet every journey-party rule, including Midnight's bit, and
        /// must also include Gale's bit. The same test covers the in-progress, first and latest
        /// parties.
        /// </summary>
        private static bool BirthdayCompany(int mask) =>
            ValidJourneyParty(mask) && (mask & (1 << (int)HavenFriend.Gale)) != 0;
        /// <summary>
        /// Only Haven and Pinewatch count as places and only the two route choices count as routes,
        /// so None fails both checks.
        /// </summary>
        private static bool BirthdayPlaceValid(HavenBirthdayPlace place) =>
            place == HavenBirthdayPlace.Haven || place == HavenBirthdayPlace.Pinewatch;
        private static bool BirthdayRouteValid(GaleBirthdayRouteChoice choice) =>
            choice == GaleBirthdayRouteChoice.FlyTogether || choice == GaleBirthdayRouteChoice.GroundViewpoint;

        /// <summary>
        /// An in-progress birthday must come after the latest completed year and must not start
        /// before that completion's day. Beyond that, the first and latest records must be either
        /// all empty or ordered, with each one holding a valid party, place and route.
        /// </summary>
        private bool GaleBirthdayValid
        {
            get
            {
                if (!Enum.IsDefined(typeof(GaleBirthdayPhase), galeBirthdayPhase))
                    return false;
                if (galeBirthdayPhase == GaleBirthdayPhase.None)
                {
                    if (!(galeBirthdayYear == 0 && galeBirthdayParty == 0
                        && galeBirthdayPlace == HavenBirthdayPlace.None && galeBirthdayStartedDay == 0))
                        return false;
                }
                else if (galeBirthdayYear <= latestGaleBirthdayYear || !BirthdayCompany(galeBirthdayParty)
                    || !BirthdayPlaceValid(galeBirthdayPlace) || galeBirthdayStartedDay < latestGaleBirthdayDay)
                    return false;
                // A latest year of 0 means nothing has been completed, because
                // CompleteGaleBirthday only stores years that BeginGaleBirthday accepted, and
                // those are above 0.
                if (latestGaleBirthdayYear == 0)
                    return firstGaleBirthdayYear == 0 && firstGaleBirthdayDay == 0 && firstGaleBirthdayParty == 0
                        && firstGaleBirthdayPlace == HavenBirthdayPlace.None
                        && firstGaleBirthdayRoute == GaleBirthdayRouteChoice.None
                        && latestGaleBirthdayDay == 0 && latestGaleBirthdayParty == 0
                        && latestGaleBirthdayPlace == HavenBirthdayPlace.None
                        && latestGaleBirthdayRoute == GaleBirthdayRouteChoice.None;
                return firstGaleBirthdayYear > 0 && latestGaleBirthdayYear >= firstGaleBirthdayYear
                    && firstGaleBirthdayDay >= 0 && latestGaleBirthdayDay >= firstGaleBirthdayDay
                    && BirthdayCompany(firstGaleBirthdayParty) && BirthdayCompany(latestGaleBirthdayParty)
                    && BirthdayPlaceValid(firstGaleBirthdayPlace) && BirthdayPlaceValid(latestGaleBirthdayPlace)
                    && BirthdayRouteValid(firstGaleBirthdayRoute) && BirthdayRouteValid(latestGaleBirthdayRoute);
            }
        }

        /// <summary>
        /// Starts the Invited phase. It is refused while another birthday is in progress, for a
        /// year not after the latest completed one, for a day earlier than the latest completion
        /// day, or for an invalid party or place. With latest year 2, year 2 is refused and year 3
        /// is accepted; with none completed, year 0 is refused, so stored years are always at least
        /// 1.
        /// </summary>
        public bool BeginGaleBirthday(int year, int party, HavenBirthdayPlace place, int day)
        {
            if (galeBirthdayPhase != GaleBirthdayPhase.None || year <= latestGaleBirthdayYear
                || day < latestGaleBirthdayDay || !BirthdayCompany(party) || !BirthdayPlaceValid(place))
                return false;
            galeBirthdayYear = year;
            galeBirthdayParty = party;
            galeBirthdayPlace = place;
            galeBirthdayStartedDay = day;
            galeBirthdayPhase = GaleBirthdayPhase.Invited;
            return true;
        }

        /// <summary>
        /// Phases advance one step at a time: Invited, MealShared, PresentShared, ThankYouOffered,
        /// and then CompleteGaleBirthday returns to None. Each step method returns false from any
        /// other phase.
        /// </summary>
        public bool ShareGaleBirthdayMeal()
        {
            if (galeBirthdayPhase != GaleBirthdayPhase.Invited)
                return false;
            galeBirthdayPhase = GaleBirthdayPhase.MealShared;
            return true;
        }

        /// <summary>
        /// The caller supplies whether a personal gift exists for this year; this method does not
        /// look at the carried present.
        /// </summary>
        public bool ShareGaleBirthdayPresent(bool hasPersonalGiftForThisYear)
        {
            if (galeBirthdayPhase != GaleBirthdayPhase.MealShared || !hasPersonalGiftForThisYear)
                return false;
            galeBirthdayPhase = GaleBirthdayPhase.PresentShared;
            return true;
        }

        public bool OfferGaleBirthdayThankYou()
        {
            if (galeBirthdayPhase != GaleBirthdayPhase.PresentShared)
                return false;
            galeBirthdayPhase = GaleBirthdayPhase.ThankYouOffered;
            return true;
        }

        /// <summary>
        /// The completion day may not be before the start day, and the route choice must be valid.
        /// The first-completion fields are filled only when none exist, the latest ones every time;
        /// then the in-progress fields are cleared, so the next BeginGaleBirthday needs a later
        /// year.
        /// </summary>
        public bool CompleteGaleBirthday(int day, GaleBirthdayRouteChoice choice)
        {
            if (galeBirthdayPhase != GaleBirthdayPhase.ThankYouOffered
                || day < galeBirthdayStartedDay || !BirthdayRouteValid(choice))
                return false;
            if (firstGaleBirthdayYear == 0)
            {
                firstGaleBirthdayYear = galeBirthdayYear;
                firstGaleBirthdayDay = day;
                firstGaleBirthdayParty = galeBirthdayParty;
                firstGaleBirthdayPlace = galeBirthdayPlace;
                firstGaleBirthdayRoute = choice;
            }
            latestGaleBirthdayYear = galeBirthdayYear;
            latestGaleBirthdayDay = day;
            latestGaleBirthdayParty = galeBirthdayParty;
            latestGaleBirthdayPlace = galeBirthdayPlace;
            latestGaleBirthdayRoute = choice;
            // Clearing here also ends the ThankYouOffered phase, not only unpaid invitations.
            ClearUnpaidBirthday();
            return true;
        }

        /// <summary>
        /// Only a birthday still at Invited can be cancelled. Once the meal is shared, no method
        /// here moves the phase back.
        /// </summary>
        public bool CancelUnpaidGaleBirthday()
        {
            if (galeBirthdayPhase != GaleBirthdayPhase.Invited)
                return false;
            ClearUnpaidBirthday();
            return true;
        }

        private void ClearUnpaidBirthday()
        {
            galeBirthdayPhase = GaleBirthdayPhase.None;
            galeBirthdayYear = 0;
            galeBirthdayParty = 0;
            galeBirthdayPlace = HavenBirthdayPlace.None;
            galeBirthdayStartedDay = 0;
        }
        public bool KeeperOfferHeard => keeperOfferHeard;
        /// <summary>
        /// A choice exists once the first destination is set, and nothing here sets it back to
        /// None.
        /// </summary>
        public bool HasJourneyChoice => firstJourneyDestination != HavenGiftJourneyDestination.None;
        public HavenGiftJourneyDestination LatestJourneyDestination => latestJourneyDestination;
        public int FirstJourneyParty => firstJourneyParty;
        public int LatestJourneyParty => latestJourneyParty;
        public HavenGiftJourneyDestination FirstJourneyDestination => firstJourneyDestination;
        public int FirstJourneyDay => firstJourneyDay;
        public int LatestJourneyDay => latestJourneyDay;

        /// <summary>
        /// Midnight's bit must be set and nothing above bit 7 may be, so a negative mask fails. Between
        /// 1 and 3 of bits 1 to 7 must be set, and bit 0 is not counted toward that.
        /// </summary>
        private static bool ValidJourneyParty(int mask)
        {
            if ((mask & (1 << (int)HavenFriend.Midnight)) == 0 || (mask & ~0xff) != 0)
                return false;
            int count = 0;
            for (int bit = 1; bit <= 7; bit++)
                if ((mask & (1 << bit)) != 0)
                    count++;
            return count >= 1 && count <= 3;
        }

        /// <summary>
        /// Rejects journeyInterests with bit 0 or any bit above 7, and destinations outside the
        /// enum. Once a first destination exists, the keeper offer must have been heard. Both first
        /// and latest choices must also pass ValidJourneyChoice against the current interests, and
        /// the latest day must not precede the first.
        /// </summary>
        private bool JourneyChoiceValid
        {
            get
            {
                if (journeyInterests < 0 || (journeyInterests & ~0xfe) != 0
                    || !Enum.IsDefined(typeof(HavenGiftJourneyDestination), firstJourneyDestination)
                    || !Enum.IsDefined(typeof(HavenGiftJourneyDestination), latestJourneyDestination))
                    return false;
                if (firstJourneyDestination == HavenGiftJourneyDestination.None)
                    return latestJourneyDestination == HavenGiftJourneyDestination.None
                        && firstJourneyParty == 0 && latestJourneyParty == 0
                        && firstJourneyDay == 0 && latestJourneyDay == 0;
                return keeperOfferHeard && ValidJourneyChoice(firstJourneyDestination, firstJourneyParty)
                    && ValidJourneyChoice(latestJourneyDestination, latestJourneyParty)
                    && firstJourneyDay >= 0 && latestJourneyDay >= firstJourneyDay;
            }
        }

        /// <summary>
        /// The keeper is Tide for the shoreline and Rosie for every other destination. The party
        /// must include that keeper, and the keeper's interest must already be recorded.
        /// </summary>
        private bool ValidJourneyChoice(HavenGiftJourneyDestination destination, int mask)
        {
            HavenFriend keeper = destination == HavenGiftJourneyDestination.HavenShoreline
                ? HavenFriend.Tide : HavenFriend.Rosie;
            // None is rejected here, even though the keeper computed for it would be Rosie.
            return destination != HavenGiftJourneyDestination.None && ValidJourneyParty(mask)
                && (mask & (1 << (int)keeper)) != 0 && HasJourneyInterest(keeper);
        }

        /// <summary>
        /// Midnight cannot hold an interest, and an undefined value returns false before any shift
        /// happens.
        /// </summary>
        public bool HasJourneyInterest(HavenFriend friend) =>
            Defined(friend) && friend != HavenFriend.Midnight && (journeyInterests & (1 << (int)friend)) != 0;

        /// <summary>
        /// Each friend's interest is recorded once; a repeat returns false and changes nothing.
        /// </summary>
        public bool RecordJourneyInterest(HavenFriend friend)
        {
            if (!Defined(friend) || friend == HavenFriend.Midnight || HasJourneyInterest(friend))
                return false;
            journeyInterests |= 1 << (int)friend;
            return true;
        }

        /// <summary>
        /// One-shot flag: only the first call returns true, and ChooseGiftJourney refuses until it
        /// has been set.
        /// </summary>
        public bool HearKeeperOffer()
        {
            if (keeperOfferHeard)
                return false;
            keeperOfferHeard = true;
            return true;
        }

        /// <summary>
        /// Refuses an undefined destination, any choice before the keeper offer, a party or keeper
        /// that fails ValidJourneyChoice, a negative day, a day earlier than the latest choice, or
        /// an exact repeat of the latest choice. With latest (HavenShoreline, same party, day 5),
        /// the same call fails on day 5 and day 4 but succeeds on day 6. A different destination on
        /// day 5 succeeds.
        /// </summary>
        public bool ChooseGiftJourney(HavenGiftJourneyDestination destination, int participants, int day)
        {
            if (!Enum.IsDefined(typeof(HavenGiftJourneyDestination), destination)
                || !keeperOfferHeard || !ValidJourneyChoice(destination, participants)
                || day < 0 || (HasJourneyChoice && day < latestJourneyDay)
                || (destination == latestJourneyDestination && participants == latestJourneyParty && day == latestJourneyDay))
                return false;
            // The first choice is stored only once, while every accepted call overwrites the
            // latest.
            if (!HasJourneyChoice)
            {
                firstJourneyDestination = destination;
                firstJourneyParty = participants;
                firstJourneyDay = day;
            }
            latestJourneyDestination = destination;
            latestJourneyParty = participants;
            latestJourneyDay = day;
            return true;
        }

        /// <summary>
        /// Allocates the four-slot material array and the carried list that IsValid requires and
        /// that the material and present members index. An instance made with new keeps both null.
        /// </summary>
        public static HavenGiftWorkshopState Create() =>
            new HavenGiftWorkshopState { materials = new int[4], carried = new List<Present>(), shoreDay = -1 };

        private static bool Defined<T>(T value) where T : Enum => Enum.IsDefined(typeof(T), value);

        /// <summary>
        /// Combines the birthday and journey checks with range and bitmask rules for the remaining
        /// fields. Each material must be 0 to MaterialCapacity, belongingConversations must use
        /// bits 1 to 7, galeInterests must stay within the three flags, shoreFinds within places 0
        /// to 2, and shoreKept must be a subset of shoreFinds.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (!GaleBirthdayValid || !JourneyChoiceValid || materials == null || materials.Length != 4
                    || !Array.TrueForAll(materials, n => n >= 0 && n <= MaterialCapacity)
                    || belongingConversations < 0 || (belongingConversations & ~0xfe) != 0
                    || (galeInterests & ~(GaleGiftInterest.Soaring | GaleGiftInterest.Sounds
                        | GaleGiftInterest.SharedAdventure)) != 0
                    || shoreDay < -1 || shoreFinds < 0 || shoreFinds > 7
                    || shoreKept < 0 || (shoreKept & ~shoreFinds) != 0)
                    return false;
                // Planting requires learning first, matching the rule in PlantGarden.
                if (gardenPlanted && !gardenLearned)
                    return false;
                // flowerPlaces covers two places, so at most 3, and must be empty before any
                // gather day.
                if (flowerDay < -1 || flowerPlaces < 0 || flowerPlaces > 3 || (flowerDay < 0 && flowerPlaces != 0))
                    return false;
                // giftConversations may only use bits 1, 2, 4 and 5 (0x36), and shore finds must
                // be empty before any shore day.
                if (giftConversations < 0 || (giftConversations & ~0x36) != 0 || (shoreDay < 0 && shoreFinds != 0))
                    return false;
                // At most one present, and each entry needs defined fields and a reason other than
                // None.
                return carried != null && carried.Count <= 1
                    && carried.TrueForAll(p => p != null && Defined(p.recipient) && Defined(p.design)
                        && Defined(p.reason) && p.reason != HavenGiftReason.None);
            }
        }

        /// <summary>
        /// Throws for an undefined material rather than returning 0, because the enum value is used
        /// directly as the array index.
        /// </summary>
        public int MaterialCount(HavenGiftMaterial material)
        {
            if (!Defined(material))
                throw new ArgumentOutOfRangeException(nameof(material));
            return materials[(int)material];
        }

        /// <summary>
        /// Uses the same bitmask scheme as journey interests: Midnight is excluded and each friend
        /// is recorded once.
        /// </summary>
        public bool HasBelongingConversation(HavenFriend friend) =>
            Defined(friend) && friend != HavenFriend.Midnight && (belongingConversations & (1 << (int)friend)) != 0;

        public bool RecordBelongingConversation(HavenFriend friend)
        {
            if (!Defined(friend) || friend == HavenFriend.Midnight || HasBelongingConversation(friend))
                return false;
            belongingConversations |= 1 << (int)friend;
            return true;
        }

        /// <summary>
        /// Accepts exactly one of the three flags. A combined value, or a flag already held,
        /// returns false.
        /// </summary>
        public bool RecordGaleInterest(GaleGiftInterest interest)
        {
            if ((interest != GaleGiftInterest.Soaring && interest != GaleGiftInterest.Sounds &&
                 interest != GaleGiftInterest.SharedAdventure) || (galeInterests & interest) != 0)
                return false;
            galeInterests |= interest;
            return true;
        }

        /// <summary>
        /// Unlike the other bitmask queries, this does not exclude Midnight; RecordGiftConversation
        /// never sets that bit because Midnight maps to no interest.
        /// </summary>
        public bool HasGiftConversation(HavenFriend friend) =>
            Defined(friend) && (giftConversations & (1 << (int)friend)) != 0;

        /// <summary>
        /// Gale maps to Soaring, Tide to Sounds, and Rosie and Violet to SharedAdventure; any other
        /// friend returns false. Only the friend's own conversation bit blocks a repeat, so Violet
        /// after Rosie still succeeds and leaves galeInterests unchanged.
        /// </summary>
        public bool RecordGiftConversation(HavenFriend friend)
        {
            GaleGiftInterest interest = friend == HavenFriend.Gale ? GaleGiftInterest.Soaring
                : friend == HavenFriend.Tide ? GaleGiftInterest.Sounds
                : friend == HavenFriend.Rosie || friend == HavenFriend.Violet
                ? GaleGiftInterest.SharedAdventure : GaleGiftInterest.None;
            if (interest == GaleGiftInterest.None || HasGiftConversation(friend))
                return false;
            giftConversations |= 1 << (int)friend;
            galeInterests |= interest;
            return true;
        }

        /// <summary>
        /// Learning the garden also makes WindFlowersDiscovered true, and PlantGarden requires it.
        /// </summary>
        public bool LearnGarden()
        {
            if (gardenLearned)
                return false;
            gardenLearned = true;
            return true;
        }

        public bool GardenLearned => gardenLearned;

        /// <summary>
        /// Returns false if flowers are already known, including through the learned garden.
        /// </summary>
        public bool DiscoverWindFlowers()
        {
            if (WindFlowersDiscovered)
                return false;
            windFlowersDiscovered = true;
            return true;
        }

        public bool PlantGarden()
        {
            if (!gardenLearned || gardenPlanted)
                return false;
            gardenPlanted = true;
            return true;
        }

        /// <summary>
        /// Place 0 needs only the discovery, while place 1 also needs the planted garden. Days may
        /// not go backwards, each place gives one gather per day, and a full WindFlower count
        /// blocks both places. After gathering place 0 on day 3, place 0 is refused again on day 3
        /// and place 1 is allowed if planted. Both reopen on day 4, and day 2 is refused.
        /// </summary>
        public bool CanGatherWindFlowers(int day, int place)
        {
            return WindFlowersDiscovered && day >= 0 && day >= flowerDay && place >= 0 && place < 2
                && (place == 0 || gardenPlanted)
                && MaterialCount(HavenGiftMaterial.WindFlower) < MaterialCapacity
                && (day != flowerDay || (flowerPlaces & (1 << place)) == 0);
        }

        /// <summary>
        /// Only the most recent gather day is remembered, so earlier days report false.
        /// </summary>
        public bool WindFlowersGathered(int day, int place) =>
            day == flowerDay && place >= 0 && place < 2 && (flowerPlaces & (1 << place)) != 0;

        /// <summary>
        /// Collects first, so a failed Collect leaves the day and places unchanged. A new day
        /// replaces the old places before this place's bit is added.
        /// </summary>
        public bool GatherWindFlowers(int day, int place)
        {
            if (!CanGatherWindFlowers(day, place) || !Collect(HavenGiftMaterial.WindFlower))
                return false;
            if (flowerDay != day)
            {
                flowerDay = day;
                flowerPlaces = 0;
            }
            flowerPlaces |= 1 << place;
            return true;
        }

        /// <summary>
        /// Adds one unit and refuses at MaterialCapacity; this is the only code here that raises a
        /// count.
        /// </summary>
        public bool Collect(HavenGiftMaterial material)
        {
            if (!Defined(material) || materials[(int)material] >= MaterialCapacity)
                return false;
            materials[(int)material]++;
            return true;
        }

        /// <summary>
        /// Only Shell and Driftwood can be kept from the shore, only below capacity, and only under
        /// the per-day place rule.
        /// </summary>
        public bool CanKeepShoreFind(int day, int place, HavenGiftMaterial material)
        {
            return CanConsiderShoreFind(day, place)
                && (material == HavenGiftMaterial.Shell || material == HavenGiftMaterial.Driftwood)
                && MaterialCount(material) < MaterialCapacity;
        }

        /// <summary>
        /// There are three shore places, 0 to 2, each decided once per day, and days never move
        /// backwards. A later day makes every place available again.
        /// </summary>
        public bool CanConsiderShoreFind(int day, int place)
        {
            return day >= 0 && day >= shoreDay && place >= 0 && place < 3
                && (day != shoreDay || (shoreFinds & (1 << place)) == 0);
        }

        /// <summary>
        /// Like WindFlowersGathered, this only answers for the most recent shore day.
        /// </summary>
        public bool ShoreFindWasKept(int day, int place) =>
            day == shoreDay && place >= 0 && place < 3 && (shoreKept & (1 << place)) != 0;

        /// <summary>
        /// Leaving a find uses up that place for the day without adding a material.
        /// </summary>
        public bool LeaveShoreFind(int day, int place)
        {
            if (!CanConsiderShoreFind(day, place))
                return false;
            MarkShoreChoice(day, place);
            return true;
        }

        /// <summary>
        /// Starting a new day resets both masks, which keeps shoreKept a subset of shoreFinds as
        /// IsValid requires.
        /// </summary>
        private void MarkShoreChoice(int day, int place)
        {
            if (shoreDay != day)
            {
                shoreDay = day;
                shoreFinds = 0;
                shoreKept = 0;
            }
            shoreFinds |= 1 << place;
            hasShoreOuting = true;
        }

        public bool HasShoreOuting => hasShoreOuting;

        /// <summary>
        /// Collect runs before the place is marked, so a refused collect marks nothing. The kept
        /// bit is set after MarkShoreChoice so that a day change cannot erase it.
        /// </summary>
        public bool KeepShoreFind(int day, int place, HavenGiftMaterial material)
        {
            if (!CanKeepShoreFind(day, place, material) || !Collect(material))
                return false;
            MarkShoreChoice(day, place);
            shoreKept |= 1 << place;
            return true;
        }

        /// <summary>
        /// Every listed design needs Driftwood: ShellChime 1 plus 2 Shell, FlowerKeepsake 1 plus 1
        /// WindFlower, CarvedOrnament 2, WarmStone 1 plus 1 FallenStone, and StonePath 2 plus 1
        /// FallenStone. A defined design outside the switch costs nothing, and undefined arguments
        /// throw.
        /// </summary>
        public static int RecipeAmount(HavenGiftDesign design, HavenGiftMaterial material)
        {
            if (!Defined(design) || !Defined(material))
                throw new ArgumentOutOfRangeException(nameof(design));
            switch (design)
            {
                case HavenGiftDesign.ShellChime:
                    return material == HavenGiftMaterial.Driftwood ? 1
                        : material == HavenGiftMaterial.Shell ? 2 : 0;
                case HavenGiftDesign.FlowerKeepsake:
                    return material == HavenGiftMaterial.WindFlower ||
                        material == HavenGiftMaterial.Driftwood ? 1 : 0;
                case HavenGiftDesign.CarvedOrnament:
                    return material == HavenGiftMaterial.Driftwood ? 2 : 0;
                case HavenGiftDesign.WarmStone:
                    return material == HavenGiftMaterial.FallenStone ||
                        material == HavenGiftMaterial.Driftwood ? 1 : 0;
                case HavenGiftDesign.StonePath:
                    return material == HavenGiftMaterial.FallenStone ? 1
                        : material == HavenGiftMaterial.Driftwood ? 2 : 0;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Refuses while a present is carried, and FlowerKeepsake also needs discovered wind
        /// flowers. Each array index is cast back to a material for the recipe lookup. For example,
        /// with Driftwood 2 and Shell 1, ShellChime fails on Shell while CarvedOrnament passes.
        /// </summary>
        public bool CanCraft(HavenGiftDesign design)
        {
            if (!Defined(design) || HasPresent || design == HavenGiftDesign.FlowerKeepsake && !WindFlowersDiscovered)
                return false;
            for (int i = 0; i < materials.Length; i++)
                if (materials[i] < RecipeAmount(design, (HavenGiftMaterial)i))
                    return false;
            return true;
        }

        /// <summary>
        /// Everything is checked before anything is spent, so a refusal leaves materials untouched.
        /// Then the recipe is deducted and the present stored, which makes HasPresent true until
        /// HandOver.
        /// </summary>
        public bool Craft(HavenFriend recipient, HavenGiftDesign design, HavenGiftReason reason)
        {
            if (!Defined(recipient) || !Defined(reason) || reason == HavenGiftReason.None || !CanCraft(design))
                return false;
            for (int i = 0; i < materials.Length; i++)
                materials[i] -= RecipeAmount(design, (HavenGiftMaterial)i);
            carried.Add(new Present { recipient = recipient, design = design, reason = reason });
            return true;
        }
        public bool HasPresent => carried.Count == 1;
        /// <summary>
        /// This and the next two accessors throw when nothing is carried, so callers test
        /// HasPresent first.
        /// </summary>
        public HavenFriend Recipient
        {
            get
            {
                if (!HasPresent)
                    throw new InvalidOperationException("No carried gift.");
                return carried[0].recipient;
            }
        }
        public HavenGiftDesign Design
        {
            get
            {
                if (!HasPresent)
                    throw new InvalidOperationException("No carried gift.");
                return carried[0].design;
            }
        }
        public HavenGiftReason Reason
        {
            get
            {
                if (!HasPresent)
                    throw new InvalidOperationException("No carried gift.");
                return carried[0].reason;
            }
        }
        public GaleGiftInterest GaleInterests => galeInterests;

        /// <summary>
        /// True after either DiscoverWindFlowers or LearnGarden.
        /// </summary>
        public bool WindFlowersDiscovered => windFlowersDiscovered || gardenLearned;

        public bool GardenPlanted => gardenPlanted;

        /// <summary>
        /// Removes one unit of a held material, or returns false when none is held. Nothing here
        /// limits how often it is called.
        /// </summary>
        internal bool TakeFamilyContribution(HavenGiftMaterial material)
        {
            if (!Defined(material) || MaterialCount(material) < 1)
                return false;
            materials[(int)material]--;
            return true;
        }

        /// <summary>
        /// Emptying the slot lets CanCraft succeed again, and the present's details are not kept.
        /// </summary>
        internal void HandOver() => carried.Clear();

        /// <summary>
        /// Marked serializable so entries in carried are saved with the state; IsValid checks each
        /// entry's fields.
        /// </summary>
        [Serializable]
        private sealed class Present
        {
            public HavenFriend recipient;
            public HavenGiftDesign design;
            public HavenGiftReason reason;
        }
    }
}
