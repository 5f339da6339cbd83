/*
 * Tracks one overnight outing of a party through a fixed chain of stages. It also keeps two
 * lasting memories beside it: dawn breakfasts eaten after completed outings and campfire stories
 * heard while away. Every mutating call first checks Valid(), which cross-checks all fields, so a
 * corrupted state refuses every step instead of advancing. Each Try method then changes fields
 * only when its own preconditions hold. The usual order is TryInvite, TryArrive, TryShareMeal,
 * TryShareEvening, TryBeginRest, TryWake, TryBeginReturn and TryFinishAtHome, while TryCancel
 * leaves any away stage; TryRead and ToJson apply the same validation around JsonUtility.
 */
using System;
using UnityEngine;

namespace DradeRa.Community
{
    /// <summary>
    /// One resumable overnight visit of the family. It also remembers the dawn
    /// breakfasts shared after completed visits and the campfire stories heard
    /// while away. Progress advances only after its specific event succeeds.
    /// </summary>
    [Serializable]
    public sealed class HavenCampVisitState
    {
        /// <summary>
        /// Valid() rejects any other stored version, so changing this value makes every earlier
        /// save fail TryRead.
        /// </summary>
        public const int CurrentVersion = 1;

        [SerializeField] private int version;
        [SerializeField] private HavenCampVisitStage stage;
        /// <summary>
        /// Bit set of the travelling party: bit 0 must be set and two to four of the low eight bits
        /// in total; zero while idle.
        /// </summary>
        [SerializeField] private int partyMask;
        /// <summary>
        /// departureDay and restUntilDay are -1 when no visit is in progress; restUntilDay also
        /// stays -1 until TryBeginRest.
        /// </summary>
        [SerializeField] private int departureDay;
        [SerializeField] private int restUntilDay;
        /// <summary>
        /// completedVisits counts only arrivals home; lastCompletedDay is -1 exactly while that
        /// count is zero.
        /// </summary>
        [SerializeField] private int completedVisits;
        [SerializeField] private int lastCompletedDay;
        [SerializeField] private int breakfasts;
        [SerializeField] private int firstBreakfastDay;
        [SerializeField] private int latestBreakfastDay;
        [SerializeField] private int firstBreakfastParty;
        [SerializeField] private int latestBreakfastParty;
        [SerializeField] private HavenCampfireTopic firstStoryTopic;
        [SerializeField] private HavenCampfireTopic latestStoryTopic;
        [SerializeField] private HavenFriend firstStoryFriend;
        [SerializeField] private HavenFriend latestStoryFriend;
        [SerializeField] private int firstStoryDay;
        [SerializeField] private int latestStoryDay;
        [SerializeField] private int firstStoryParty;
        [SerializeField] private int latestStoryParty;
        /// <summary>
        /// Bit (topic value - 1) is set for each topic heard; only the low seven bits may be used.
        /// </summary>
        [SerializeField] private int heardStoryTopics;

        public int Breakfasts => breakfasts;
        public bool HasDawnBreakfast => breakfasts > 0;
        public int FirstBreakfastDay => firstBreakfastDay;
        public int LatestBreakfastDay => latestBreakfastDay;
        public int FirstBreakfastParty => firstBreakfastParty;
        public int LatestBreakfastParty => latestBreakfastParty;
        /// <summary>
        /// Number of set bits in the latest breakfast party, or 0 before any breakfast; e.g. party
        /// 35 (bits 0, 1, 5) costs 3.
        /// </summary>
        public int LatestBreakfastMealCost => HasDawnBreakfast ? ParticipantCount(latestBreakfastParty) : 0;
        /// <summary>
        /// A breakfast party is a valid party that also includes bit 5 (value 32).
        /// </summary>
        public static bool ValidBreakfastParty(int mask) => ValidParty(mask) && (mask & 32) != 0;

        // The dawn memory is empty or positive, ordered, after a completed
        // visit, with a fire party at both ends and at most one per day.
        private bool BreakfastMemoryValid =>
            breakfasts == 0
                ? firstBreakfastDay == 0
                    && latestBreakfastDay == 0
                    && firstBreakfastParty == 0
                    && latestBreakfastParty == 0
                : breakfasts > 0
                    && completedVisits > 0
                    && firstBreakfastDay >= 0
                    && latestBreakfastDay >= firstBreakfastDay
                    && ValidBreakfastParty(firstBreakfastParty)
                    && ValidBreakfastParty(latestBreakfastParty)
                    && (breakfasts == 1
                        ? firstBreakfastDay == latestBreakfastDay
                            && firstBreakfastParty == latestBreakfastParty
                        : latestBreakfastDay > firstBreakfastDay
                            && breakfasts <= (long)latestBreakfastDay - firstBreakfastDay + 1L);

        // The memory is zero until a story is heard; afterwards both ends name
        // a valid party holding the telling friend, ordered by day.
        private bool CampfireMemoryValid =>
            HasCampfireStory
                ? firstStoryDay >= 0
                    && latestStoryDay >= firstStoryDay
                    && heardStoryTopics > 0
                    && (heardStoryTopics & ~0x7F) == 0
                    && StoryCompany(firstStoryParty, firstStoryFriend, firstStoryTopic)
                    && StoryCompany(latestStoryParty, latestStoryFriend, latestStoryTopic)
                    && HasHeardStory(firstStoryTopic)
                    && HasHeardStory(latestStoryTopic)
                : latestStoryTopic == HavenCampfireTopic.None
                    && firstStoryFriend == HavenFriend.Midnight
                    && latestStoryFriend == HavenFriend.Midnight
                    && firstStoryDay == 0
                    && latestStoryDay == 0
                    && firstStoryParty == 0
                    && latestStoryParty == 0
                    && heardStoryTopics == 0;

        /// <summary>
        /// Needs a valid idle state after at least one completed visit, a day no earlier than the
        /// last return and strictly after the previous breakfast, and room in the counter; e.g. a
        /// latest breakfast on day 5 rejects day 5 but accepts day 6.
        /// </summary>
        public bool CanRememberDawnBreakfast(int day, int company) =>
            Valid() && !IsAway && completedVisits > 0
            && ValidBreakfastParty(company) && day >= lastCompletedDay
            && (!HasDawnBreakfast || day > latestBreakfastDay) && breakfasts < int.MaxValue;

        // Dawn breakfast follows a completed visit and can happen once per morning.
        public bool TryRememberDawnBreakfast(int day, int company)
        {
            if (!CanRememberDawnBreakfast(day, company)) return false;
            // The first breakfast fixes the first-day and first-party fields; later ones only move
            // the latest pair.
            if (!HasDawnBreakfast) { firstBreakfastDay = day; firstBreakfastParty = company; }
            latestBreakfastDay = day;
            latestBreakfastParty = company;
            ++breakfasts;
            return true;
        }

        /// <summary>
        /// The first topic doubles as the heard-anything flag: it is None exactly until the first
        /// story is stored.
        /// </summary>
        public bool HasCampfireStory => firstStoryTopic != HavenCampfireTopic.None;
        public HavenFriend FirstStoryFriend => firstStoryFriend;
        public HavenFriend LatestStoryFriend => latestStoryFriend;
        public HavenCampfireTopic FirstStoryTopic => firstStoryTopic;
        public HavenCampfireTopic LatestStoryTopic => latestStoryTopic;
        public int FirstStoryParty => firstStoryParty;
        public int LatestStoryParty => latestStoryParty;
        public int FirstStoryDay => firstStoryDay;
        public int LatestStoryDay => latestStoryDay;
        /// <summary>
        /// Topic value 1 reads bit 0, value 2 reads bit 1, and so on; None and undefined values
        /// always answer false.
        /// </summary>
        public bool HasHeardStory(HavenCampfireTopic topic) =>
            topic != HavenCampfireTopic.None && Enum.IsDefined(typeof(HavenCampfireTopic), topic) && (heardStoryTopics & (1 << ((int)topic - 1))) != 0;

        /// <summary>
        /// The mask must be a valid party, the friend a defined friend other than Midnight whose
        /// bit (1 &lt;&lt; friend value) is in the mask, and the topic the one
        /// HavenCampfireConversation assigns to that friend.
        /// </summary>
        private static bool StoryCompany(int mask, HavenFriend friend, HavenCampfireTopic topic) =>
            ValidParty(mask) && friend != HavenFriend.Midnight
                && Enum.IsDefined(typeof(HavenFriend), friend)
                && (mask & (1 << (int)friend)) != 0
                && HavenCampfireConversation.Topic(friend) == topic;

        // A story from a friend of the away party, at most once per day,
        // while the party shares its meal or evening.
        public bool CanRememberCampfireStory(HavenFriend friend, int day) =>
            Valid() && (stage == HavenCampVisitStage.MealShared || stage == HavenCampVisitStage.EveningShared) && day >= departureDay
            && (!HasCampfireStory || day > latestStoryDay)
            && StoryCompany(partyMask, friend, HavenCampfireConversation.Topic(friend));

        /// <summary>
        /// Stores the current partyMask with the story, so the memory still names the company after
        /// the visit ends and the mask is cleared.
        /// </summary>
        public bool TryRememberCampfireStory(HavenFriend friend, int day)
        {
            if (!CanRememberCampfireStory(friend, day)) return false;
            var topic = HavenCampfireConversation.Topic(friend);
            // Only the first story sets the first-* fields; every later one overwrites just the
            // latest-* fields.
            if (!HasCampfireStory) { firstStoryTopic = topic; firstStoryFriend = friend; firstStoryDay = day; firstStoryParty = partyMask; }
            latestStoryTopic = topic; latestStoryFriend = friend; latestStoryDay = day; latestStoryParty = partyMask;
            // Hearing a topic again on a later day leaves the same bit set, so the bit set records
            // which topics were heard, not how often.
            heardStoryTopics |= 1 << ((int)topic - 1);
            return true;
        }

        public HavenCampVisitStage Stage => stage;
        public int PartyMask => partyMask;
        public int DepartureDay => departureDay;
        public int RestUntilDay => restUntilDay;
        public int CompletedVisits => completedVisits;
        public int LastCompletedDay => lastCompletedDay;
        /// <summary>
        /// Any stage other than Idle counts as away, including Invited before arrival.
        /// </summary>
        public bool IsAway => stage != HavenCampVisitStage.Idle;

        /// <summary>
        /// The meal cost is the party's member count, e.g. mask 7 gives 3; it is 0 while idle
        /// because the mask is cleared.
        /// </summary>
        public int MealCost => ParticipantCount(partyMask);

        /// <summary>
        /// Starts idle, with the -1 day markers that Valid() requires when there is no visit and no
        /// completed visit.
        /// </summary>
        public static HavenCampVisitState Create() => new HavenCampVisitState
        {
            version = CurrentVersion,
            stage = HavenCampVisitStage.Idle,
            departureDay = -1,
            restUntilDay = -1,
            lastCompletedDay = -1
        };

        /// <summary>
        /// Counts set bits among bits 0 to 7 only; higher bits are ignored, so ValidParty's 0xFF
        /// bound is what rejects them.
        /// </summary>
        private static int ParticipantCount(int mask)
        {
            int count = 0;
            for (int bit = 0; bit < 8; ++bit)
                if ((mask & (1 << bit)) != 0) ++count;
            return count;
        }

        /// <summary>
        /// E.g. 3 (bits 0 and 1) passes; 1 has a single member and 0x1E lacks bit 0, so both fail.
        /// </summary>
        public static bool ValidParty(int mask) =>
            mask >= 0 && mask <= 0xFF
            && (mask & 1) != 0
            && ParticipantCount(mask) >= 2
            && ParticipantCount(mask) <= 4;

        private bool Valid()
        {
            if (!CampfireMemoryValid || !BreakfastMemoryValid) return false;
            // The completed count and the last day must agree: zero visits with day -1, or some
            // visits with a day of at least 0.
            if (version != CurrentVersion || !Enum.IsDefined(typeof(HavenCampVisitStage), stage)
                || completedVisits < 0 || (completedVisits == 0 ? lastCompletedDay != -1 : lastCompletedDay < 0)) return false;
            if (stage == HavenCampVisitStage.Idle)
                return partyMask == 0 && departureDay == -1 && restUntilDay == -1;
            // An away visit cannot depart before the last return day.
            if (!ValidParty(partyMask) || departureDay < 0 || departureDay < lastCompletedDay)
                return false;
            // This compares underlying enum values: stages before Resting must not have a rest day
            // yet, and Resting and later need one no earlier than departure.
            return stage < HavenCampVisitStage.Resting ? restUntilDay == -1 : restUntilDay >= departureDay;
        }

        public static bool TryRead(string json, out HavenCampVisitState state)
        {
            state = null;
            // Blank input means no save yet and yields a fresh idle state with true.
            if (string.IsNullOrWhiteSpace(json)) { state = Create(); return true; }
            try
            {
                // Malformed JSON makes JsonUtility throw ArgumentException, which the catch turns
                // into false.
                var parsed = JsonUtility.FromJson<HavenCampVisitState>(json);
                // A parsed state that fails Valid() is refused whole, leaving state null.
                if (parsed == null || !parsed.Valid()) return false;
                state = parsed;
                return true;
            }
            catch (ArgumentException) { return false; }
        }

        public string ToJson()
        {
            // Refuses to serialize an inconsistent state, so whatever is written passes the same
            // checks TryRead applies.
            if (!Valid()) throw new InvalidOperationException("Invalid overnight visit; preserve its saved source.");
            return JsonUtility.ToJson(this);
        }

        /// <summary>Stores the party and departure day; the family is then away.</summary>
        public bool TryInvite(int mask, int day)
        {
            // Works only from idle, with a valid party and a departure day not before the last
            // return.
            if (!Valid() || IsAway || !ValidParty(mask) || day < 0 || day < lastCompletedDay)
                return false;
            partyMask = mask; departureDay = day; stage = HavenCampVisitStage.Invited;
            return true;
        }

        public bool TryArrive() => Advance(HavenCampVisitStage.Invited, HavenCampVisitStage.Arrived);
        public bool TryShareMeal() => Advance(HavenCampVisitStage.Arrived, HavenCampVisitStage.MealShared);
        public bool TryShareEvening() => Advance(HavenCampVisitStage.MealShared, HavenCampVisitStage.EveningShared);

        /// <summary>
        /// The exact expected stage must be current, so none of the fixed-order steps can be
        /// skipped or repeated.
        /// </summary>
        private bool Advance(HavenCampVisitStage expected, HavenCampVisitStage next)
        {
            if (!Valid() || stage != expected) return false;
            stage = next;
            return true;
        }

        public bool TryBeginRest(int targetDay)
        {
            // Rest may end on the departure day itself or later.
            if (!Valid() || stage != HavenCampVisitStage.EveningShared || targetDay < departureDay) return false;
            restUntilDay = targetDay; stage = HavenCampVisitStage.Resting;
            return true;
        }

        public bool TryWake(int day)
        {
            // Waking succeeds on any day at or after restUntilDay; e.g. rest until day 4 accepts
            // day 4 or day 5.
            if (!Valid() || stage != HavenCampVisitStage.Resting || day < restUntilDay) return false;
            stage = HavenCampVisitStage.Morning;
            return true;
        }

        public bool TryBeginReturn() => Advance(HavenCampVisitStage.Morning, HavenCampVisitStage.Returning);

        /// <summary>Only the arrival home appends one completed visit.</summary>
        public bool TryFinishAtHome(int day)
        {
            // The return day must also reach restUntilDay, and a counter at int.MaxValue refuses
            // rather than wrapping.
            if (!Valid() || stage != HavenCampVisitStage.Returning || day < restUntilDay || completedVisits == int.MaxValue)
                return false;
            // ClearVisit resets only the visit fields, so breakfast and story memories carry over
            // to the next visit.
            ++completedVisits; lastCompletedDay = day; ClearVisit();
            return true;
        }

        public bool TryCancel()
        {
            // Cancelling drops the visit without counting it; stories heard during it stay
            // remembered.
            if (!Valid() || !IsAway) return false;
            ClearVisit();
            return true;
        }

        private void ClearVisit()
        {
            // Restores exactly the idle values that Valid() checks for.
            stage = HavenCampVisitStage.Idle; partyMask = 0; departureDay = -1; restUntilDay = -1;
        }
    }
}
