/*
 * Keeps one haven's saved record of each friend's chosen occasion date, the celebrations and gifts
 * actually given, and first and last dated memories, alongside a set of nested feature states that
 * it creates, loads and checks as one unit. Gameplay calls usually ask a nested state to act and,
 * only if it accepts, add or extend a Memory. The private receipt-validity properties later demand
 * that those memories and the nested states still agree. Dates are serial day counts with four
 * seasons per year and the season length passed on each call. TryRead upgrades or fills in older
 * JSON and rejects anything Valid refuses, and ToJson will not write a state Valid rejects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Calendar;
using UnityEngine;

namespace DradeRa.Community
{
    /// <summary>
    /// Unity's JsonUtility writes and reads the private [SerializeField] fields, so renaming any of
    /// them changes the saved JSON keys that TryRead also searches for by name.
    /// </summary>
    [Serializable]
    public sealed class HavenOccasionsState
    {
        /// <summary>
        /// Must equal CurrentVersion for Valid to pass. TryRead raises a save from the previous
        /// version only when it has no workshop section.
        /// </summary>
        [SerializeField] private int version;
        /// <summary>
        /// Holds exactly one entry per HavenFriend value, eight in all with no duplicates, as
        /// ValidCore enforces; For relies on this when it uses Single.
        /// </summary>
        [SerializeField] private List<Occasion> occasions;
        /// <summary>
        /// Each entry is appended by Celebrate, and ValidCore rejects two entries with the same
        /// friend and year.
        /// </summary>
        [SerializeField] private List<Celebration> celebrations;
        /// <summary>
        /// Unique per recipient and design pair. RecordGift updates an existing pair in place for a
        /// later year instead of adding a second entry.
        /// </summary>
        [SerializeField] private List<Gift> gifts;
        /// <summary>
        /// At most one entry per kind. Remember keeps the first day and party mask and moves only
        /// the last pair forward.
        /// </summary>
        [SerializeField] private List<Memory> memories;
        [SerializeField] private HavenGiftWorkshopState workshop;
        public const int CurrentVersion = 2;
        /// <summary>
        /// These four fields keep a copy of the Gale birthday present that outlives RecordGift
        /// clearing the live gift's reason. Year 0 means no copy, and then the other three fields
        /// must hold their defaults (day 0, ShellChime, Unknown).
        /// </summary>
        [SerializeField] private int galeBirthdayGiftYear;
        [SerializeField] private int galeBirthdayGiftDay;
        [SerializeField] private HavenGiftDesign galeBirthdayGiftDesign;
        [SerializeField] private HavenGiftReason galeBirthdayGiftReason;
        [SerializeField] private HavenIslandMeetingState islandMeeting;
        [SerializeField] private HavenIslandRestorationState islandRestoration;
        [SerializeField] private HavenFernOutingState fernOuting;
        [SerializeField] private HavenWarmMountainState warmMountain;
        [SerializeField] private HavenMountainMarkerState mountainMarker;
        [SerializeField] private HavenVolcanoKeepsakeState volcanoKeepsake;
        [SerializeField] private HavenPersonalTraditionState personalTradition;
        [SerializeField] private HavenIslandPicnicState islandPicnic;
        [SerializeField] private HavenFamilyGiftState familyGift;
        [SerializeField] private BamboohushState bamboohush;
        [SerializeField] private CloudfernState cloudfern;
        [SerializeField] private LagoonveilState lagoonveil;
        /// <summary>
        /// An occasion may be planned or celebrated up to this many days before its anniversary.
        /// For example, with an anniversary at serial day 100, days 98 to 100 count as on time.
        /// </summary>
        public const int FlexibleDays = 2;
        public HavenCommunityTraditionsState CommunityTraditions => communityTraditions;
        [SerializeField] private HavenCommunityTraditionsState communityTraditions;
        /// <summary>
        /// These count celebrations actually recorded, not dates merely chosen.
        /// </summary>
        public bool HasActualCelebration => celebrations.Count > 0;
        public bool HasActualBirthday => celebrations.Any(c => c.kind == HavenOccasionKind.Birthday);
        public bool HasActualWelcomeCelebration => celebrations.Any(c => c.kind == HavenOccasionKind.WelcomeDay);

        /// <summary>
        /// The meal is always offered to the community state. A matching memory is added only once
        /// a tradition has been chosen, so meals shared before that choice leave no tradition
        /// memory.
        /// </summary>
        public bool RecordCommunitySharedMeal(int day, int company)
        {
            if (!communityTraditions.RecordMeal(day, company, FamilyGiftInvitationDay)) return false;
            if (communityTraditions.Chosen) RememberCommunityTradition(HavenCommunityTradition.HavenMeal, day, company);
            return true;
        }

        /// <summary>
        /// When the meal is the chosen tradition, its memory uses the meal company held by the
        /// community state, not the company passed in.
        /// </summary>
        public bool ChooseCommunityTradition(HavenCommunityTradition kind, int day, int company)
        {
            if (!communityTraditions.Choose(kind, day, company, FamilyGiftInvitationDay)) return false;
            if (kind == HavenCommunityTradition.HavenMeal) RememberCommunityTradition(kind, day, communityTraditions.MealCompany);
            return true;
        }

        /// <summary>
        /// A dawn breakfast becomes a tradition only when the plain DawnBreakfast memory's latest
        /// entry has this exact day and company. If either differs, the &amp;&amp; chain stops
        /// before any state changes.
        /// </summary>
        public bool RememberCommunityDawnBreakfast(int day, int company)
            => LastMemoryDay(HavenMemoryKind.DawnBreakfast) == day
                && LastMemoryParty(HavenMemoryKind.DawnBreakfast) == company
                && RememberCommunityTradition(HavenCommunityTradition.DawnBreakfast, day, company);

        /// <summary>
        /// A null visit or one without a campfire story returns false without touching anything.
        /// Otherwise the visit's latest story day and party are recorded.
        /// </summary>
        public bool RememberCommunityStoryNight(HavenCampVisitState completed)
            => completed != null && completed.HasCampfireStory
                && RememberCommunityTradition(
                    HavenCommunityTradition.StoryNight, completed.LatestStoryDay, completed.LatestStoryParty);

        /// <summary>
        /// The community state must accept first. The memory follows only on success, which keeps
        /// the pairing that CommunityTraditionsReceiptValid checks.
        /// </summary>
        private bool RememberCommunityTradition(HavenCommunityTradition kind, int day, int company)
        {
            if (!communityTraditions.Remember(kind, day, company, FamilyGiftInvitationDay)) return false;
            Remember(TraditionMemory(kind), day, company);
            return true;
        }

        /// <summary>
        /// Each tradition has its own memory kind, and any other value throws.
        /// </summary>
        private static HavenMemoryKind TraditionMemory(HavenCommunityTradition kind)
            => kind == HavenCommunityTradition.DawnBreakfast ? HavenMemoryKind.DawnBreakfastTradition
                : kind == HavenCommunityTradition.StoryNight ? HavenMemoryKind.StoryNightTradition
                : kind == HavenCommunityTradition.HavenMeal ? HavenMemoryKind.HavenMealTradition
                : throw new ArgumentOutOfRangeException(nameof(kind));

        /// <summary>
        /// If the first chosen tradition is the meal, at least one meal must be counted and its
        /// first day must equal the day the choice was made. Then, for each defined tradition kind,
        /// a zero count requires no memory of that kind, and a nonzero count requires the memory's
        /// first and last day and company to match the state's first and latest values.
        /// </summary>
        private bool CommunityTraditionsReceiptValid
        {
            get
            {
                if (communityTraditions == null || !communityTraditions.IsValidFor(FamilyGiftInvitationDay)) return false;
                if (communityTraditions.Chosen && communityTraditions.FirstTradition == HavenCommunityTradition.HavenMeal
                    && (communityTraditions.Count(HavenCommunityTradition.HavenMeal) == 0
                        || communityTraditions.FirstDay(HavenCommunityTradition.HavenMeal) != communityTraditions.ChosenDay))
                    return false;
                return Enum.GetValues(typeof(HavenCommunityTradition)).Cast<HavenCommunityTradition>().All(kind =>
                    communityTraditions.Count(kind) == 0
                        ? !HasMemory(TraditionMemory(kind))
                        : FirstMemoryDay(TraditionMemory(kind)) == communityTraditions.FirstDay(kind)
                            && LastMemoryDay(TraditionMemory(kind)) == communityTraditions.LatestDay(kind)
                            && FirstMemoryParty(TraditionMemory(kind)) == communityTraditions.FirstCompany(kind)
                            && LastMemoryParty(TraditionMemory(kind)) == communityTraditions.LatestCompany(kind));
            }
        }

        public HavenFamilyGiftState FamilyGift => familyGift;
        // Family salutes may prepare a later gift, but no favour can be
        // requested or completed until the ordinary household has introduced it.
        public int FamilyGiftInvitationDay
            => memories.Where(m => m.kind == HavenMemoryKind.FirstCloudFarFriends
                        || m.kind == HavenMemoryKind.IslandMeetingMark
                        || m.kind == HavenMemoryKind.RestoredGatheringPlace
                        || m.kind == HavenMemoryKind.DawnBreakfast
                        || m.kind == HavenMemoryKind.FernDayOut
                        || m.kind == HavenMemoryKind.FirstVolcanoTrip
                        || m.kind == HavenMemoryKind.VolcanoMeetingMarker
                        || m.kind == HavenMemoryKind.IslandPicnic)
                    .Select(m => m.firstTotalDays)
                .Concat(celebrations.Select(c => c.actualTotalDays))
                .Concat(gifts.Select(g => g.actualTotalDays))
                .DefaultIfEmpty(-1).Min();
        /// <summary>
        /// The later of the introduction day and the family gift state's last action day.
        /// </summary>
        public int FamilyGiftReadyDay => Math.Max(FamilyGiftInvitationDay, familyGift.LastActionDay);
        /// <summary>
        /// Both calls pass the current introduction day so the family gift state can refuse
        /// requests made before it.
        /// </summary>
        public bool CanAskFamilyFavour(HavenFriend friend, int day)
            => familyGift.CanAsk(friend, day, FamilyGiftInvitationDay);
        public bool AskFamilyFavour(HavenFriend friend, int day)
            => familyGift.Ask(friend, day, FamilyGiftInvitationDay);
        /// <summary>
        /// Midnight and undefined values have no material and throw.
        /// </summary>
        public static HavenGiftMaterial FamilyRequestedMaterial(HavenFriend friend)
            => friend == HavenFriend.Gale || friend == HavenFriend.Tide ? HavenGiftMaterial.Shell
                : friend == HavenFriend.Rosie ? HavenGiftMaterial.WindFlower
                : friend == HavenFriend.Violet || friend == HavenFriend.Fern ? HavenGiftMaterial.Driftwood
                : friend == HavenFriend.Glimmer || friend == HavenFriend.Blaze ? HavenGiftMaterial.FallenStone
                : throw new ArgumentOutOfRangeException(nameof(friend));
        /// <summary>
        /// IsDefined and the Midnight exclusion are tested before FamilyRequestedMaterial, which
        /// throws for either. A negative invitation day means no introduction yet.
        /// </summary>
        public bool CanContributeFamilyFavour(HavenFriend friend, int day)
            => Enum.IsDefined(typeof(HavenFriend), friend) && friend != HavenFriend.Midnight
                && FamilyGiftInvitationDay >= 0 && !familyGift.Revealed && familyGift.HasRequest(friend)
                && !familyGift.HasSharedFavour(friend) && day >= familyGift.LastActionDay
                && workshop.MaterialCount(FamilyRequestedMaterial(friend)) > 0;
        /// <summary>
        /// Shift binds tighter than |, so the mask is Midnight's bit OR'd with the contributor's bit.
        /// The favour is shared before the material is taken.
        /// </summary>
        public bool ContributeFamilyFavour(HavenFriend friend, int day)
            => CanContributeFamilyFavour(friend, day)
                && familyGift.ShareFavour(friend, day,
                    1 << (int)HavenFriend.Midnight | 1 << (int)friend)
                && workshop.TakeFamilyContribution(FamilyRequestedMaterial(friend));
        /// <summary>
        /// The existing MidnightFamilyGift memory is checked first, so a second receipt is refused
        /// even if the family state would accept it. The memory is written only after Receive
        /// succeeds.
        /// </summary>
        public bool ReceiveFamilyGift(int day, int company)
        {
            if (HasMemory(HavenMemoryKind.MidnightFamilyGift) || !familyGift.Receive(day, company)) return false;
            Remember(HavenMemoryKind.MidnightFamilyGift, day, company);
            return true;
        }
        /// <summary>
        /// Before receipt there must be no MidnightFamilyGift memory. After receipt, that memory's
        /// first and last day must both equal ReceivedDay and both its party masks must be 255. A
        /// receipt recorded with any other company therefore makes Valid fail.
        /// </summary>
        private bool FamilyGiftReceiptValid
        {
            get
            {
                if (familyGift == null || !familyGift.IsValidFor(FamilyGiftInvitationDay)) return false;
                if (!familyGift.Received) return !HasMemory(HavenMemoryKind.MidnightFamilyGift);
                return FirstMemoryDay(HavenMemoryKind.MidnightFamilyGift) == familyGift.ReceivedDay
                    && LastMemoryDay(HavenMemoryKind.MidnightFamilyGift) == familyGift.ReceivedDay
                    && FirstMemoryParty(HavenMemoryKind.MidnightFamilyGift) == 255
                    && LastMemoryParty(HavenMemoryKind.MidnightFamilyGift) == 255;
            }
        }
        public HavenFernOutingState FernOuting => fernOuting;
        /// <summary>
        /// A copy (year above 0) needs a nonnegative day, defined design and reason, and a reason
        /// other than Unknown. A negative year is always invalid.
        /// </summary>
        private bool BirthdayGiftReceiptValid
            => galeBirthdayGiftYear == 0
                ? galeBirthdayGiftDay == 0
                    && galeBirthdayGiftDesign == HavenGiftDesign.ShellChime
                    && galeBirthdayGiftReason == HavenGiftReason.Unknown
                : galeBirthdayGiftYear > 0
                    && galeBirthdayGiftDay >= 0
                    && Defined(galeBirthdayGiftDesign)
                    && Defined(galeBirthdayGiftReason)
                    && galeBirthdayGiftReason != HavenGiftReason.Unknown;

        /// <summary>
        /// Called before RecordGift overwrites the live gift, and after a gathering present is
        /// shared, so the reason for that birthday year is kept.
        /// </summary>
        private void PreserveGaleBirthdayGift(Gift gift)
        {
            galeBirthdayGiftYear = gift.year;
            galeBirthdayGiftDay = gift.actualTotalDays;
            galeBirthdayGiftDesign = gift.design;
            galeBirthdayGiftReason = gift.reason;
        }

        /// <summary>
        /// Works like AvailableCelebrationYear, except that a year is used up once the workshop's
        /// LatestBirthdayYear reaches it, not once a celebration is recorded. It returns 0 when
        /// Gale has no chosen date or no year is open.
        /// </summary>
        public int AvailableGaleGatheringYear(int totalDays, int daysPerSeason)
        {
            HavenDate date = new HavenDate(totalDays, daysPerSeason);
            Occasion occasion = For(HavenFriend.Gale);
            if (!occasion.chosen) return 0;
            long next = NextAnniversary(HavenFriend.Gale, totalDays, daysPerSeason);
            // Within FlexibleDays of the next anniversary, the year is taken from that
            // anniversary's serial. For example, with 10-day seasons (40-day years), next = 54 and
            // today 52 give 54 / 40 + 1 = 2. Otherwise it is the year of the anniversary already
            // past: the current year, or the one before if this year's anniversary is still ahead.
            int anniversaryYear = next - totalDays <= FlexibleDays
                ? (int)(next / (daysPerSeason * 4)) + 1
                : date.Year - (Anniversary(occasion, date.Year, daysPerSeason) > totalDays ? 1 : 0);
            // The year must be no earlier than the first eligible year and later than any birthday
            // the workshop has already held.
            if (anniversaryYear < occasion.firstEligibleYear
                || anniversaryYear <= workshop.LatestBirthdayYear) return 0;
            return anniversaryYear;
        }

        /// <summary>
        /// Zero means no open year, so the workshop is never asked. Otherwise the workshop alone
        /// decides whether the gathering can start.
        /// </summary>
        public bool BeginGaleGathering(int party, HavenBirthdayPlace place, int totalDays, int daysPerSeason)
        {
            int year = AvailableGaleGatheringYear(totalDays, daysPerSeason);
            return year > 0 && workshop.BeginGaleBirthday(year, party, place, totalDays);
        }

        /// <summary>
        /// Satisfied either by the preserved copy for the workshop's birthday year with a known
        /// reason, or by a live Gale gift for that year with a known reason.
        /// </summary>
        public bool HasPersonalGiftForGaleGathering
            => workshop.BirthdayYear > 0
                && ((galeBirthdayGiftYear == workshop.BirthdayYear
                        && galeBirthdayGiftReason != HavenGiftReason.Unknown)
                    || gifts.Exists(g => g.recipient == HavenFriend.Gale
                        && g.year == workshop.BirthdayYear && g.reason != HavenGiftReason.Unknown));

        /// <summary>
        /// Allowed only after the meal has been shared and not before the gathering's start day. If
        /// no personal gift exists yet, the carried workshop present is given first.
        /// </summary>
        public bool ShareGaleGatheringPresent(int actualDay, int daysPerSeason)
        {
            ValidateCalendar(actualDay, daysPerSeason);
            if (workshop.BirthdayPhase != GaleBirthdayPhase.MealShared || actualDay < workshop.BirthdayStartedDay) return false;
            if (!HasPersonalGiftForGaleGathering
                && !GiveCarriedGift(HavenFriend.Gale, workshop.BirthdayYear, actualDay, daysPerSeason)) return false;
            // The live gift record is needed here. A preserved copy alone passes the check above
            // but leaves gift null, so the call returns false.
            Gift gift = gifts.Find(g => g.recipient == HavenFriend.Gale
                && g.year == workshop.BirthdayYear && g.reason != HavenGiftReason.Unknown);
            if (gift == null || !workshop.ShareGaleBirthdayPresent(true)) return false;
            // Copied only after the workshop accepts the present, so a refusal leaves the
            // preserved fields unchanged.
            PreserveGaleBirthdayGift(gift);
            return true;
        }
        public HavenGiftWorkshopState Workshop => workshop;

        // Hand over the present already made in Rosie's workshop, dated by the
        // day the recipient actually receives it rather than by when it was made.
        // Refused unless a gift *for this recipient* is genuinely waiting to be
        // given, that recipient is chosen, and the presentation falls within the
        // year that they celebrate.
        public bool GiveCarriedGift(HavenFriend recipient, int year, int actualDay, int daysPerSeason)
        {
            ValidateCalendar(actualDay, daysPerSeason);
            HavenDate date = new HavenDate(actualDay, daysPerSeason);
            // Refused while a volcano keepsake is being carried, and unless the workshop holds a
            // present for this same recipient and that recipient has a chosen date.
            if (volcanoKeepsake.IsCarrying || !workshop.HasPresent
                || workshop.Recipient != recipient || !HasChosenDate(recipient)) return false;
            // The year may be at most one past the current year, and the anniversary may be no
            // more than 2 days after the handover. RecordGift also refuses when this recipient and
            // design are already recorded for the same or a later year.
            if (year < For(recipient).firstEligibleYear || year > date.Year + 1
                || Anniversary(For(recipient), year, daysPerSeason) - actualDay > 2
                || !RecordGift(recipient, workshop.Design, Kind(recipient), year, actualDay)) return false;
            // RecordGift sets the reason to Unknown, so the workshop's reason is copied onto the
            // matching record afterwards. Since records are unique per recipient and design, only
            // that one record changes.
            HavenGiftDesign design = workshop.Design;
            HavenGiftReason reason = workshop.Reason;
            foreach (Gift gift in gifts)
                if (gift.recipient == recipient && gift.design == design) gift.reason = reason;
            // HandOver comes last, so every refusal above leaves the workshop present in place.
            workshop.HandOver();
            return true;
        }

        /// <summary>
        /// True when any recorded gift, for any friend, has a known reason.
        /// </summary>
        public bool HasPersonalGift => gifts.Exists(g => g.reason != HavenGiftReason.Unknown);

        // The design shown when greeting this friend:
        // the most recent present received, whether a season-calendar occasion
        // gift or a keepsake crafted from the volcano. Neither is guaranteed to exist.
        public bool TryGetLatestGift(HavenFriend recipient, out HavenGiftDesign design)
        {
            // ShellChime is only the value returned alongside false.
            design = HavenGiftDesign.ShellChime;
            Gift latest = null;
            // The latest gift is chosen by actual day, and on the same day by the higher year.
            foreach (Gift g in gifts)
                if (g.recipient == recipient
                    && (latest == null || g.actualTotalDays > latest.actualTotalDays
                        || (g.actualTotalDays == latest.actualTotalDays && g.year > latest.year)))
                    latest = g;
            // A keepsake wins when its day is the same as or after the latest gift. For example, a
            // gift and a keepsake both on day 30 give the keepsake design.
            if (volcanoKeepsake.TryLatest(recipient, out HavenGiftDesign k, out int kd, out _)
                && (latest == null || kd >= latest.actualTotalDays)) { design = k; return true; }
            if (latest == null) return false;
            design = latest.design;
            return true;
        }

        /// <summary>
        /// Returns the reason of the first record matching both recipient and design, or Unknown
        /// when there is none.
        /// </summary>
        public HavenGiftReason GiftReason(HavenFriend recipient, HavenGiftDesign design)
        {
            foreach (Gift gift in gifts)
                if (gift.recipient == recipient && gift.design == design) return gift.reason;
            return HavenGiftReason.Unknown;
        }

        // The volcano keepsake this character may claim on the next greeting:
        // the most recent still kept, provided no present was received after it.
        public bool TryGetKeptVolcanoGift(HavenFriend recipient, out HavenGiftDesign design,
            out int company)
        {
            // Only a gift received strictly after the keepsake's day hides it, so a gift on the
            // same day still leaves the keepsake claimable.
            if (!volcanoKeepsake.TryLatest(recipient, out design, out int day, out company)) return false;
            foreach (Gift gift in gifts)
                if (gift.recipient == recipient && gift.actualTotalDays > day) return false;
            return true;
        }
        public HavenIslandMeetingState IslandMeeting => islandMeeting;
        public HavenIslandPicnicState IslandPicnic => islandPicnic;

        /// <summary>
        /// Checking the last picnic memory day before Finish matters: an earlier day would make
        /// Remember throw after the picnic state had already changed.
        /// </summary>
        public bool FinishIslandPicnic(int day, int company)
        {
            if (!islandPicnic.CanFinish(day, company) || LastMemoryDay(HavenMemoryKind.IslandPicnic) > day) return false;
            if (!islandPicnic.Finish(day, company)) return false;
            Remember(HavenMemoryKind.IslandPicnic, day, company);
            return true;
        }

        private bool IslandPicnicReceiptValid
        {
            get
            {
                // The picnic state is validated against the island restoration state. With no
                // completed visits there must be no picnic memory; otherwise the memory's first
                // and last day and company must match the picnic state.
                if (islandPicnic == null || !islandPicnic.IsValidFor(islandRestoration)) return false;
                if (islandPicnic.CompletedVisits == 0) return !HasMemory(HavenMemoryKind.IslandPicnic);
                return FirstMemoryDay(HavenMemoryKind.IslandPicnic) == islandPicnic.FirstDay
                    && LastMemoryDay(HavenMemoryKind.IslandPicnic) == islandPicnic.LastDay
                    && FirstMemoryParty(HavenMemoryKind.IslandPicnic) == islandPicnic.FirstCompany
                    && LastMemoryParty(HavenMemoryKind.IslandPicnic) == islandPicnic.LastCompany;
            }
        }
        public HavenIslandRestorationState IslandRestoration => islandRestoration;
        public HavenMountainMarkerState MountainMarker => mountainMarker;
        public HavenPersonalTraditionState PersonalTradition => personalTradition;

        /// <summary>
        /// Delegates directly; no memory is written for listening.
        /// </summary>
        public bool ListenToPersonalTradition(int day) => personalTradition.Listen(day);

        /// <summary>
        /// Choosing a form also sets Glimmer's occasion to a WelcomeDay on today's season and day.
        /// ChooseDate then recomputes the first eligible year and clears any plan.
        /// </summary>
        public bool ChoosePersonalTradition(HavenPersonalTradition form, int day, int daysPerSeason)
        {
            HavenDate date = new HavenDate(day, daysPerSeason);
            if (!personalTradition.Choose(form, day)) return false;
            ChooseDate(HavenFriend.Glimmer, HavenOccasionKind.WelcomeDay, date.Season, date.Day,
                day, daysPerSeason);
            return true;
        }

        /// <summary>
        /// Requires Glimmer's occasion to still be a WelcomeDay and a celebration year to be open
        /// now, as AvailableCelebrationYear decides.
        /// </summary>
        public bool CanRememberPersonalTradition(int day, int daysPerSeason, int company)
        {
            if (!personalTradition.Chosen || Kind(HavenFriend.Glimmer) != HavenOccasionKind.WelcomeDay)
                return false;
            int year = AvailableCelebrationYear(HavenFriend.Glimmer, day, daysPerSeason);
            return year > 0 && personalTradition.CanRemember(year, day, company);
        }

        /// <summary>
        /// Glimmer's celebration is recorded first. The tradition's Remember is called only if
        /// Celebrate succeeds.
        /// </summary>
        public bool RememberPersonalTradition(int day, int daysPerSeason, int company)
        {
            if (!CanRememberPersonalTradition(day, daysPerSeason, company)) return false;
            int year = AvailableCelebrationYear(HavenFriend.Glimmer, day, daysPerSeason);
            return Celebrate(HavenFriend.Glimmer, year, day, daysPerSeason)
                && personalTradition.Remember(year, day, company);
        }

        private bool PersonalTraditionReceiptValid
        {
            get
            {
                // An unchosen tradition is valid as long as the state itself is. A chosen one
                // needs Glimmer's date chosen. A completed one needs WelcomeDay celebrations
                // matching its first and last year and day.
                if (personalTradition == null || !personalTradition.IsValid) return false;
                if (!personalTradition.Chosen) return true;
                if (!HasChosenDate(HavenFriend.Glimmer)) return false;
                return !personalTradition.Completed || (
                    celebrations.Any(c => c.friend == HavenFriend.Glimmer
                        && c.year == personalTradition.FirstYear
                        && c.actualTotalDays == personalTradition.FirstDay
                        && c.kind == HavenOccasionKind.WelcomeDay)
                    && celebrations.Any(c => c.friend == HavenFriend.Glimmer
                        && c.year == personalTradition.LastYear
                        && c.actualTotalDays == personalTradition.LastDay
                        && c.kind == HavenOccasionKind.WelcomeDay));
            }
        }
        public HavenVolcanoKeepsakeState VolcanoKeepsake => volcanoKeepsake;
        /// <summary>
        /// Both stone actions require the warm mountain approach to be learned and the day to be no
        /// earlier than the approach day.
        /// </summary>
        public bool ConsiderFallenStone(int day, int place)
            => warmMountain.LearnedApproach && day >= warmMountain.ApproachDay
                && volcanoKeepsake.Consider(day, place);
        public bool GatherFallenStone(int day, int place, int company)
        {
            // Gathering is refused once the workshop already holds 12 fallen stones. The stone is
            // collected into the workshop before the keepsake state records the gather.
            if (!warmMountain.LearnedApproach || day < warmMountain.ApproachDay
                || !volcanoKeepsake.CanGather(day, place, company)
                || workshop.MaterialCount(HavenGiftMaterial.FallenStone)
                >= 12) return false;
            workshop.Collect(HavenGiftMaterial.FallenStone);
            volcanoKeepsake.Gather(day, place, company);
            return true;
        }
        /// <summary>
        /// Both the keepsake state and the workshop must agree the form can be crafted.
        /// </summary>
        public bool CanCraftVolcanoKeepsake(HavenFriend recipient, HavenGiftDesign form, int day)
            => volcanoKeepsake.CanCraft(recipient, form, day) && workshop.CanCraft(form);
        public bool CraftVolcanoKeepsake(HavenFriend recipient, HavenGiftDesign form, int day)
        {
            // The workshop crafts first, with the SharedAdventure reason that GiveVolcanoKeepsake
            // later requires. The keepsake state records the craft only after that succeeds.
            if (!CanCraftVolcanoKeepsake(recipient, form, day)
                || !workshop.Craft(recipient, form, HavenGiftReason.SharedAdventure)) return false;
            volcanoKeepsake.Craft(recipient, form, day);
            return true;
        }
        public bool GiveVolcanoKeepsake(HavenFriend recipient, int day)
        {
            // The workshop present must be for this recipient, with the keepsake's design and the
            // SharedAdventure reason. This tells it apart from an occasion present made in the
            // same workshop.
            if (!volcanoKeepsake.CanGive(recipient, day) || !workshop.HasPresent
                || workshop.Recipient != recipient || workshop.Design != volcanoKeepsake.Design
                || workshop.Reason != HavenGiftReason.SharedAdventure) return false;
            volcanoKeepsake.Give(day);
            workshop.HandOver();
            return true;
        }
        public HavenWarmMountainState WarmMountain => warmMountain;

        /// <summary>
        /// Every nested state is created fresh. The occasion list gets one unchosen entry per
        /// HavenFriend value, with welcome and planned days at -1.
        /// </summary>
        public static HavenOccasionsState Create()
        {
            return new HavenOccasionsState
            {
                version = CurrentVersion,
                bamboohush = BamboohushState.Create(),
                lagoonveil = LagoonveilState.Create(),
                cloudfern = CloudfernState.Create(),
                occasions = System.Enum.GetValues(typeof(HavenFriend)).Cast<HavenFriend>()
                    .Select(f => new Occasion { friend = f }).ToList(),
                celebrations = new List<Celebration>(),
                gifts = new List<Gift>(),
                memories = new List<Memory>(),
                workshop = HavenGiftWorkshopState.Create(),
                islandMeeting = HavenIslandMeetingState.Create(),
                islandRestoration = HavenIslandRestorationState.Create(),
                fernOuting = HavenFernOutingState.Create(),
                warmMountain = HavenWarmMountainState.Create(),
                mountainMarker = HavenMountainMarkerState.Create(),
                volcanoKeepsake = HavenVolcanoKeepsakeState.Create(),
                personalTradition = HavenPersonalTraditionState.Create(),
                islandPicnic = HavenIslandPicnicState.Create(),
                familyGift = HavenFamilyGiftState.Create(),
                communityTraditions = HavenCommunityTraditionsState.Create()
            };
        }

        public static bool TryRead(string json, out HavenOccasionsState state)
        {
            state = null;
            // A blank or whitespace-only input is treated as a new save and returns a fresh state
            // with true.
            if (string.IsNullOrWhiteSpace(json)) { state = Create(); return true; }
            try
            {
                HavenOccasionsState loaded = JsonUtility.FromJson<HavenOccasionsState>(json);
                if (loaded == null) return false;
                // An explicit null for any listed section or collection key is rejected. Sections
                // that are merely absent are filled in below, but a written null is not.
                if (System.Text.RegularExpressions.Regex.IsMatch(json,
                        "\"(?:islandRestoration|stages|fernOuting|warmMountain|mountainMarker|volcanoKeepsake|personalTradition|islandPicnic|familyGift|communityTraditions|bamboohush|lagoonveil|cloudfern|receipts|favours|sessions|visits|stones|given)\"\\s*:\\s*null")) return false;
                // A save from the previous version is upgraded in place only when it has no
                // workshop key, passes the core checks, and holds gifts limited to designs up to
                // ReadingRug with Unknown reasons. Any other previous-version save keeps its old
                // version and fails Valid.
                if (loaded.version == CurrentVersion - 1 && json.IndexOf("\"workshop\"", StringComparison.Ordinal) < 0
                    && loaded.ValidCore()
                    && loaded.gifts.All(g => (int)g.design <= (int)HavenGiftDesign.ReadingRug
                        && g.reason == HavenGiftReason.Unknown))
                {
                    loaded.workshop = HavenGiftWorkshopState.Create();
                    loaded.version = CurrentVersion;
                }
                // Each section whose key does not appear anywhere in the raw text is replaced with
                // a fresh state. The test searches the whole text, so the key found inside any
                // nested object also counts as present.
                if (json.IndexOf("\"islandMeeting\"", StringComparison.Ordinal) < 0)
                    loaded.islandMeeting = HavenIslandMeetingState.Create();
                if (json.IndexOf("\"islandRestoration\"", StringComparison.Ordinal) < 0)
                    loaded.islandRestoration = HavenIslandRestorationState.Create();
                if (json.IndexOf("\"fernOuting\"", StringComparison.Ordinal) < 0)
                    loaded.fernOuting = HavenFernOutingState.Create();
                if (json.IndexOf("\"warmMountain\"", StringComparison.Ordinal) < 0)
                    loaded.warmMountain = HavenWarmMountainState.Create();
                if (json.IndexOf("\"mountainMarker\"", StringComparison.Ordinal) < 0)
                    loaded.mountainMarker = HavenMountainMarkerState.Create();
                if (json.IndexOf("\"volcanoKeepsake\"", StringComparison.Ordinal) < 0)
                    loaded.volcanoKeepsake = HavenVolcanoKeepsakeState.Create();
                if (json.IndexOf("\"personalTradition\"", StringComparison.Ordinal) < 0)
                    loaded.personalTradition = HavenPersonalTraditionState.Create();
                if (json.IndexOf("\"islandPicnic\"", StringComparison.Ordinal) < 0)
                    loaded.islandPicnic = HavenIslandPicnicState.Create();
                if (json.IndexOf("\"familyGift\"", StringComparison.Ordinal) < 0)
                    loaded.familyGift = HavenFamilyGiftState.Create();
                if (json.IndexOf("\"communityTraditions\"", StringComparison.Ordinal) < 0)
                    loaded.communityTraditions = HavenCommunityTraditionsState.Create();
                if (json.IndexOf("\"bamboohush\"", StringComparison.Ordinal) < 0)
                    loaded.bamboohush = BamboohushState.Create();
                if (json.IndexOf("\"lagoonveil\"", StringComparison.Ordinal) < 0)
                    loaded.lagoonveil = LagoonveilState.Create();
                if (json.IndexOf("\"cloudfern\"", StringComparison.Ordinal) < 0)
                    loaded.cloudfern = CloudfernState.Create();
                // All migration and filling happens on the loaded object. The out value is set
                // only after Valid passes.
                if (!loaded.Valid()) return false;
                state = loaded;
                return true;
            }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Throws instead of writing an invalid record, so a caller keeps its last good save.
        /// </summary>
        public string ToJson()
        {
            if (!Valid()) throw new InvalidOperationException("Invalid occasion state; preserve the saved record.");
            return JsonUtility.ToJson(this);
        }

        private static bool Defined<T>(T value) where T : System.Enum => Enum.IsDefined(typeof(T), value);

        /// <summary>
        /// The || chain short-circuits, so each null test runs before that member is used. Island
        /// restoration is checked against the island meeting. An interpreted mountain marker needs
        /// the approach learned and a marker day no earlier than the approach day.
        /// </summary>
        private bool Valid()
        {
            if (version != CurrentVersion || bamboohush == null || !bamboohush.IsValid || lagoonveil == null || !lagoonveil.IsValid
                || cloudfern == null || !cloudfern.IsValid || !ValidCore()
                || workshop == null || !workshop.IsValid || !BirthdayGiftReceiptValid
                || islandMeeting == null || !islandMeeting.IsValid
                || islandRestoration == null || !islandRestoration.IsValidFor(islandMeeting)
                || fernOuting == null || !fernOuting.IsValid || warmMountain == null || !warmMountain.IsValid
                || mountainMarker == null || !mountainMarker.IsValid
                || (mountainMarker.Interpreted
                    && (!warmMountain.LearnedApproach || mountainMarker.MarkerDay < warmMountain.ApproachDay))
                || volcanoKeepsake == null || !volcanoKeepsake.ValidFor(workshop, warmMountain)
                || !PersonalTraditionReceiptValid
                || !IslandPicnicReceiptValid
                || !FamilyGiftReceiptValid
                || !CommunityTraditionsReceiptValid) return false;
            return true;
        }

        private bool ValidCore()
        {
            // The rules checked here are: eight distinct, defined occasions; a chosen day from 1
            // to 90 with a first eligible year of at least 1; a plan only on a chosen date and not
            // before its first eligible year; and celebrations unique per friend and year. Memory
            // party masks must lie between 0 and 255, and there must be one memory per kind.
            if (occasions == null || celebrations == null || gifts == null || memories == null
                || occasions.Count != 8
                || occasions.Any(o => o == null || !Defined(o.friend) || !Defined(o.kind) || !Defined(o.season)
                    || o.welcomeTotalDays < -1
                    || (o.chosen && (o.day < 1 || o.day > 90 || o.firstEligibleYear < 1))
                    || o.plannedTotalDays < -1
                    || (o.plannedTotalDays >= 0 && (!o.chosen || o.plannedYear < o.firstEligibleYear)))
                || occasions.Select(o => o.friend).Distinct().Count() != 8
                || celebrations.Any(c => c == null || !Defined(c.friend) || !Defined(c.kind)
                    || c.year < 1 || c.actualTotalDays < 0)
                || celebrations.Select(c => new { c.friend, c.year }).Distinct().Count() != celebrations.Count
                || gifts.Any(g => g == null || !Defined(g.recipient) || !Defined(g.design) || !Defined(g.occasion)
                    || !Defined(g.reason) || g.year < 1 || g.actualTotalDays < 0)
                || gifts.Select(g => new { g.recipient, g.design }).Distinct().Count() != gifts.Count
                || !memories.All(m => m != null && Defined(m.kind) && m.firstTotalDays >= 0
                    && m.lastTotalDays >= m.firstTotalDays && m.firstPartyMask >= 0 && m.firstPartyMask < 256
                    && m.lastPartyMask >= 0 && m.lastPartyMask < 256)
                || memories.Select(m => m.kind).Distinct().Count() != memories.Count)
                return false;
            return true;
        }

        /// <summary>
        /// Throws for an undefined friend. Single also throws if the entry is missing or
        /// duplicated, which ValidCore rules out for loaded state.
        /// </summary>
        private Occasion For(HavenFriend friend)
        {
            if (!Defined(friend)) throw new ArgumentOutOfRangeException(nameof(friend));
            return occasions.Single(o => o.friend == friend);
        }

        public bool HasChosenDate(HavenFriend friend) => For(friend).chosen;
        public int WelcomeTotalDays(HavenFriend friend) => For(friend).welcomeTotalDays;
        public HavenOccasionKind Kind(HavenFriend friend) => For(friend).kind;
        public HavenSeason Season(HavenFriend friend) => For(friend).season;
        /// <summary>
        /// The stored day is capped at the season length. For example, day 28 with 20-day seasons
        /// reads as 20.
        /// </summary>
        public int Day(HavenFriend friend, int daysPerSeason)
        {
            ValidateCalendar(0, daysPerSeason);
            return Math.Min(For(friend).day, daysPerSeason);
        }
        public int PlannedYear(HavenFriend friend) => For(friend).plannedYear;
        public int PlannedTotalDays(HavenFriend friend) => For(friend).plannedTotalDays;

        /// <summary>
        /// Builds a HavenDate only for whatever checks its constructor makes, and the date itself
        /// is discarded.
        /// </summary>
        private static void ValidateCalendar(int totalDays, int daysPerSeason)
            => new HavenDate(totalDays, daysPerSeason);

        // Year 1, season 1, day 1 is serial zero.
        private static long Anniversary(Occasion o, int year, int length)
            => ((long)year - 1) * 4 * length + (int)o.season * length + Math.Min(o.day, length) - 1;

        /// <summary>
        /// Any bad kind, season or day throws with the day parameter's name. The first eligible
        /// year moves to next year only when this year's anniversary is more than FlexibleDays in
        /// the past. For example, an anniversary at 54 and today 57 gives 54 &lt; 55, so next year;
        /// today 56 gives this year.
        /// </summary>
        public void ChooseDate(HavenFriend friend, HavenOccasionKind kind, HavenSeason season, int day,
            int totalDays, int daysPerSeason)
        {
            HavenDate date = new HavenDate(totalDays, daysPerSeason);
            if (!Defined(kind) || !Defined(season) || day < 1 || day > daysPerSeason) throw new ArgumentOutOfRangeException(nameof(day));
            Occasion occasion = For(friend);
            occasion.chosen = true;
            occasion.kind = kind;
            occasion.season = season;
            occasion.day = day;
            occasion.firstEligibleYear = date.Year
                + (Anniversary(occasion, date.Year, daysPerSeason) < totalDays - FlexibleDays ? 1 : 0);
            occasion.plannedYear = 0;
            occasion.plannedTotalDays = -1;
        }

        /// <summary>
        /// Only the first welcome is kept, and later calls return false without changing it.
        /// </summary>
        public bool RecordWelcome(HavenFriend friend, int totalDays)
        {
            if (totalDays < 0) throw new ArgumentOutOfRangeException(nameof(totalDays));
            Occasion occasion = For(friend);
            if (occasion.welcomeTotalDays >= 0) return false;
            occasion.welcomeTotalDays = totalDays;
            return true;
        }

        /// <summary>
        /// Returns -1 for an unchosen date. Otherwise it gives the anniversary in the later of the
        /// current year and the first eligible year, moving one year on if that day has already
        /// passed. Today's own anniversary counts as next.
        /// </summary>
        public long NextAnniversary(HavenFriend friend, int totalDays, int daysPerSeason)
        {
            HavenDate date = new HavenDate(totalDays, daysPerSeason);
            Occasion occasion = For(friend);
            if (!occasion.chosen) return -1;
            int year = Math.Max(date.Year, occasion.firstEligibleYear);
            long next = Anniversary(occasion, year, daysPerSeason);
            return next < totalDays ? Anniversary(occasion, year + 1, daysPerSeason) : next;
        }

        public int AvailableCelebrationYear(HavenFriend friend, int totalDays, int daysPerSeason)
        {
            HavenDate date = new HavenDate(totalDays, daysPerSeason);
            Occasion occasion = For(friend);
            if (!occasion.chosen) return 0;
            long next = NextAnniversary(friend, totalDays, daysPerSeason);
            // Same year choice as in AvailableGaleGatheringYear. A year that already has a
            // celebration, or that falls before the first eligible year, gives 0.
            int anniversaryYear = next - totalDays <= FlexibleDays
                ? (int)(next / (daysPerSeason * 4)) + 1
                : date.Year - (Anniversary(occasion, date.Year, daysPerSeason) > totalDays ? 1 : 0);
            if (anniversaryYear < occasion.firstEligibleYear || HasCelebrated(friend, anniversaryYear)) return 0;
            return anniversaryYear;
        }

        public long NextUncelebratedAnniversary(HavenFriend friend, int totalDays, int daysPerSeason)
        {
            // An unchosen date passes its -1 through unchanged. Otherwise whole years are added
            // until one has no celebration, and safety caps the steps at one more than the
            // celebration count.
            long next = NextAnniversary(friend, totalDays, daysPerSeason);
            if (next < 0) return next;
            // A late celebration remains the current anniversary until its own year is recorded.
            for (int year = (int)(next / (daysPerSeason * 4)) + 1, safety = 0;
                safety <= celebrations.Count && HasCelebrated(friend, year); safety++, year++)
                next += daysPerSeason * 4;
            return next;
        }

        public bool HasCelebrated(HavenFriend friend, int year)
            => celebrations.Any(c => c.friend == friend && c.year == year);

        /// <summary>
        /// Allowed only once this year's anniversary has arrived or passed and has not been
        /// celebrated. It lowers the first eligible year to this year if needed and plans the
        /// celebration for today.
        /// </summary>
        public bool ArrangeBelatedThisYear(HavenFriend friend, int totalDays, int daysPerSeason)
        {
            HavenDate date = new HavenDate(totalDays, daysPerSeason);
            Occasion occasion = For(friend);
            if (!occasion.chosen || Anniversary(occasion, date.Year, daysPerSeason) > totalDays
                || HasCelebrated(friend, date.Year)) return false;
            occasion.firstEligibleYear = Math.Min(occasion.firstEligibleYear, date.Year);
            occasion.plannedYear = date.Year;
            occasion.plannedTotalDays = totalDays;
            return true;
        }

        public bool Plan(HavenFriend friend, int year, int plannedTotalDays, int totalDays, int daysPerSeason)
        {
            HavenDate date = new HavenDate(totalDays, daysPerSeason);
            Occasion occasion = For(friend);
            // The planned day may not be in the past or more than one year (4 seasons) ahead, and
            // the anniversary may be at most FlexibleDays after it. For example, with an
            // anniversary at 104, days 102 onward qualify.
            if (!occasion.chosen || year < occasion.firstEligibleYear || year > date.Year + 1
                || HasCelebrated(friend, year) || plannedTotalDays < totalDays
                || plannedTotalDays - (long)totalDays > daysPerSeason * 4
                || Anniversary(occasion, year, daysPerSeason) - plannedTotalDays > FlexibleDays) return false;
            occasion.plannedYear = year;
            occasion.plannedTotalDays = plannedTotalDays;
            return true;
        }

        public bool Celebrate(HavenFriend friend, int year, int actualTotalDays, int daysPerSeason)
        {
            HavenDate date = new HavenDate(actualTotalDays, daysPerSeason);
            Occasion occasion = For(friend);
            // Early celebration is limited to FlexibleDays before the anniversary, and late
            // celebration only by the year limit. The occasion's kind at this moment is stored
            // with the celebration. A plan for the same year is cleared.
            if (!occasion.chosen || year < occasion.firstEligibleYear || HasCelebrated(friend, year)
                || Anniversary(occasion, year, daysPerSeason) - actualTotalDays > FlexibleDays
                || year > date.Year + 1) return false;
            celebrations.Add(new Celebration
            {
                friend = friend, year = year, actualTotalDays = actualTotalDays, kind = occasion.kind
            });
            if (occasion.plannedYear == year) { occasion.plannedYear = 0; occasion.plannedTotalDays = -1; }
            return true;
        }

        public bool RecordGift(HavenFriend recipient, HavenGiftDesign design, HavenOccasionKind occasion,
            int year, int actualTotalDays)
        {
            // Any undefined enum value, a year below 1 or a negative day throws with the recipient
            // parameter's name.
            if (!Defined(recipient) || !Defined(design) || !Defined(occasion) || year < 1 || actualTotalDays < 0)
                throw new ArgumentOutOfRangeException(nameof(recipient));
            Gift gift = gifts.SingleOrDefault(g => g.recipient == recipient && g.design == design);
            // An existing pair is replaced only by a strictly later year. The same or an earlier
            // year returns false.
            if (gift != null && gift.year >= year) return false;
            // A present may be revised by its next occasion without losing the
            // reason for the one that was already recorded.
            if (gift != null && workshop != null
                && (int)workshop.BirthdayPhase >= (int)GaleBirthdayPhase.HandedOver
                && gift.recipient == HavenFriend.Gale
                && gift.year == workshop.BirthdayYear && gift.reason != HavenGiftReason.Unknown)
                PreserveGaleBirthdayGift(gift);
            if (gift == null)
            {
                gift = new Gift { recipient = recipient, design = design };
                gifts.Add(gift);
            }
            gift.occasion = occasion;
            // Every recorded or revised gift starts with an Unknown reason, so callers set the
            // reason afterwards, as GiveCarriedGift does.
            gift.reason = HavenGiftReason.Unknown;
            gift.year = year;
            gift.actualTotalDays = actualTotalDays;
            return true;
        }

        public bool HasGift(HavenFriend recipient, HavenGiftDesign design)
            => gifts.Any(g => g.recipient == recipient && g.design == design);

        public void Remember(HavenMemoryKind kind, int totalDays, int partyMask)
        {
            // The party mask must fit in 0 to 255, the same range ValidCore requires.
            if (!Defined(kind) || totalDays < 0 || partyMask < 0 || partyMask > 0xFF) throw new ArgumentOutOfRangeException(nameof(kind));
            Memory memory = memories.SingleOrDefault(m => m.kind == kind);
            if (memory == null)
            {
                memory = new Memory { kind = kind, firstTotalDays = totalDays, firstPartyMask = partyMask };
                memories.Add(memory);
            }
            // A new memory has a last day of 0, so Math.Max uses its first day. A later call may
            // repeat the last day but not go before it. For example, first 10 and last 15 make a
            // call with day 12 throw.
            if (totalDays < Math.Max(memory.firstTotalDays, memory.lastTotalDays))
                throw new InvalidOperationException("A memory cannot move before its first occurrence.");
            memory.lastTotalDays = totalDays;
            memory.lastPartyMask = partyMask;
        }

        public bool HasMemory(HavenMemoryKind kind) => memories.Any(m => m.kind == kind);
        /// <summary>
        /// For a missing kind, the day lookups return -1 and the party lookups return 0.
        /// </summary>
        public int FirstMemoryDay(HavenMemoryKind kind) => memories.SingleOrDefault(m => m.kind == kind)?.firstTotalDays ?? -1;
        public int FirstMemoryParty(HavenMemoryKind kind) => memories.SingleOrDefault(m => m.kind == kind)?.firstPartyMask ?? 0;
        public int LastMemoryDay(HavenMemoryKind kind) => memories.SingleOrDefault(m => m.kind == kind)?.lastTotalDays ?? -1;
        public int LastMemoryParty(HavenMemoryKind kind) => memories.SingleOrDefault(m => m.kind == kind)?.lastPartyMask ?? 0;
        public BamboohushState Bamboohush => bamboohush;
        public CloudfernState Cloudfern => cloudfern;
        public LagoonveilState Lagoonveil => lagoonveil;

        /// <summary>
        /// One per friend. With chosen false, the date fields have no meaning. A plannedYear of 0
        /// and plannedTotalDays of -1 mean no plan, and welcomeTotalDays stays -1 until
        /// RecordWelcome sets it.
        /// </summary>
        [Serializable]
        private sealed class Occasion
        {
            public HavenFriend friend;
            public bool chosen;
            public HavenOccasionKind kind;
            public HavenSeason season;
            public int day;
            public int firstEligibleYear;
            public int plannedYear;
            public int welcomeTotalDays = -1;
            public int plannedTotalDays = -1;
        }

        // The day on which a communal occasion was actually celebrated. Kept separate
        // from its canonical Haven-month anniversary so a missed occasion may be
        // celebrated late, without ever changing the saved family date.
        [Serializable]
        private sealed class Celebration
        {
            public HavenFriend friend;
            public int year;
            /// <summary>
            /// The serial day it actually happened, which may differ from the anniversary.
            /// </summary>
            public int actualTotalDays;
            /// <summary>
            /// The occasion kind at the time of celebration, kept even if the friend's kind later
            /// changes.
            /// </summary>
            public HavenOccasionKind kind;
        }

        /// <summary>
        /// Year is the occasion year the gift belongs to, and actualTotalDays is the serial day it
        /// was handed over.
        /// </summary>
        [Serializable]
        private sealed class Gift
        {
            public HavenFriend recipient;
            public HavenGiftDesign design;
            public HavenOccasionKind occasion;
            public HavenGiftReason reason;
            public int year;
            public int actualTotalDays;
        }

        /// <summary>
        /// One per kind. The first day and party mask are fixed when the memory is created, and the
        /// last pair follows the most recent Remember call.
        /// </summary>
        [Serializable]
        private sealed class Memory
        {
            public HavenMemoryKind kind;
            public int firstTotalDays;
            public int lastTotalDays;
            public int firstPartyMask;
            public int lastPartyMask;
        }
    }
}
