/*
 * Tracks a save's progress through an ordered series of Bamboohush experiences as serialized Unity
 * data. Receipts are appended strictly in enum order, so a receipt's position equals its
 * experience value and the receipt count is also the next experience expected. Two bit masks hold
 * finds that must be complete before the feeding and crossing experiences can be receipted. A
 * one-way shade flag gates the experience after the eighth receipt. Each mutator first checks
 * IsValid and returns false without changes when the stored data breaks a rule or a day would go
 * backwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DradeRa.Community
{
    [Serializable]
    public sealed class BamboohushState
    {
        [SerializeField] int version = 1;
        [SerializeField] List<Receipt> receipts = new List<Receipt>();
        /// <summary>
        /// Day of the latest find, or -1 before any. Receipts may not be dated earlier than it.
        /// </summary>
        [SerializeField] int findDay = -1;
        [SerializeField] int feedingFindMask;
        [SerializeField] int crossingFindMask;
        [SerializeField] bool shadePrepared;
        public bool ShadePrepared { get { return shadePrepared; } }
        /// <summary>
        /// Succeeds only at exactly eight receipts and only once. The company is checked but not
        /// stored.
        /// </summary>
        public bool PrepareShade(int day, int company)
        {
            if (!IsValid || CompletedCount != 8 || shadePrepared || day < LastDay || !ValidCompany(BamboohushExperience.ShadeUsed, company)) return false;
            shadePrepared = true;
            return true;
        }
        /// <summary>
        /// Feeding finds use bits 0-2 and crossing finds use bits 0-1. An out-of-range index or any
        /// other experience gives false.
        /// </summary>
        public bool HasFind(BamboohushExperience experience, int index)
        {
            return index >= 0 && ((experience == BamboohushExperience.FeedingMarks && index < 3 && (feedingFindMask & (1 << index)) != 0) || (experience == BamboohushExperience.CrossingSurvey && index < 2 && (crossingFindMask & (1 << index)) != 0));
        }
        public int CompletedCount { get { return receipts.Count; } }
        public int FeedingFindCount { get { return Count(feedingFindMask); } }
        public int CrossingFindCount { get { return Count(crossingFindMask); } }
        public bool CorridorOpen { get { return CompletedCount >= 6; } }
        public bool ShadeBuilt { get { return CompletedCount >= 9; } }
        /// <summary>
        /// Receipt days never decrease, so the last receipt holds the latest day. Returns -1 when
        /// there are no receipts.
        /// </summary>
        public int LastDay { get { return receipts.Count == 0 ? -1 : receipts[receipts.Count - 1].day; } }
        /// <summary>
        /// Because receipts follow enum order, an experience is done exactly when its value is
        /// below the receipt count.
        /// </summary>
        public bool Has(BamboohushExperience experience)
        { return Enum.IsDefined(typeof(BamboohushExperience), experience) && (int)experience < CompletedCount; }
        public static BamboohushState Create() { return new BamboohushState(); }
        public bool IsValid
        {
            get
            {
                // Masks must be full before later receipts: feedingFindMask must be 7 once three
                // receipts exist, and crossingFindMask must be 3 once five exist. Each receipt
                // must sit at its experience's index with a non-decreasing day. A null predecessor
                // maps to int.MaxValue, so its successor fails.
                return receipts != null && version == 1 && (!shadePrepared || CompletedCount >= 8) && (CompletedCount < 9 || shadePrepared) &&
                    receipts.Count <= 10 && feedingFindMask >= 0 && feedingFindMask <= 7 && crossingFindMask >= 0 && crossingFindMask <= 3 &&
                    (CompletedCount >= 2 || feedingFindMask == 0) && (CompletedCount >= 4 || crossingFindMask == 0) && findDay >= -1 &&
                    (((feedingFindMask == 0 && crossingFindMask == 0) || findDay >= 0) && (receipts.Count < 3 || feedingFindMask == 7) && (receipts.Count < 5 || crossingFindMask == 3)) &&
                    Enumerable.All(receipts.Select((r, i) => r != null && (int)r.experience == i && r.day >= 0 && r.day >= (i == 0 ? 0 : (receipts[i - 1] == null ? int.MaxValue : receipts[i - 1].day)) && ValidCompany(r.experience, r.company)), v => v);
            }
        }
        public bool RecordFind(BamboohushExperience experience, int find, int day, int company)
        {
            // A find is accepted only while its experience is the next one to be receipted. A
            // repeated find returns false rather than counting twice.
            if (!IsValid || day < LastDay || day < findDay || !ValidCompany(experience, company) || (int)experience != CompletedCount) return false;
            if (experience == BamboohushExperience.FeedingMarks && find >= 0 && find < 3)
            {
                int bit = 1 << find;
                if ((feedingFindMask & bit) != 0) return false;
                feedingFindMask |= bit;
            }
            else if (experience == BamboohushExperience.CrossingSurvey && find >= 0 && find < 2)
            {
                int bit = 1 << find;
                if ((crossingFindMask & bit) != 0) return false;
                crossingFindMask |= bit;
            }
            else return false;
            findDay = day;
            return true;
        }
        public bool Record(BamboohushExperience experience, int day, int company)
        {
            // Feeding and crossing receipts need their full find masks, and ShadeUsed needs
            // PrepareShade first.
            if (!IsValid || !Enum.IsDefined(typeof(BamboohushExperience), experience) || (int)experience != CompletedCount || day < 0 || day < LastDay || day < findDay || !ValidCompany(experience, company) ||
                (experience == BamboohushExperience.FeedingMarks && feedingFindMask != 7) ||
                (experience == BamboohushExperience.CrossingSurvey && crossingFindMask != 3) ||
                (experience == BamboohushExperience.ShadeUsed && !shadePrepared))
                return false;
            receipts.Add(new Receipt { experience = experience, day = day, company = company });
            return true;
        }
        public static bool ValidCompany(BamboohushExperience experience, int company)
        {
            // Company is an 8-bit member mask with at most four members, and bits 0 and 2 (value
            // 5) are always required. Example: 133 (bits 0, 2, 7) passes for KeeperDiscussion,
            // which adds 128. 21 (bits 0, 2, 4) passes for ShadeUsed.
            if (!Enum.IsDefined(typeof(BamboohushExperience), experience) || company < 0 || company > 255 || Count(company) > 4) return false;
            int required = 5;
            if (experience == BamboohushExperience.KeeperDiscussion) required |= 128;
            if (experience == BamboohushExperience.ShadeUsed) required |= 16;
            return (company & required) == required;
        }
        static int Count(int mask)
        {
            int n = 0;
            for (int i = 0; i < 8; i++) n += (mask >> i) & 1;
            return n;
        }
        [Serializable] sealed class Receipt { public BamboohushExperience experience; public int day; public int company; }
    }
}
