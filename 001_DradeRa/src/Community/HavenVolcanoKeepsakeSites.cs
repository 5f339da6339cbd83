/*
 * Holds the two volcano places for fallen stones, and the stone lifecycle: gathering, crafting,
 * carrying and giving. Consider and Gather record stones by day and place. Craft removes the
 * oldest stone and starts carrying a keepsake for a friend and design, and Give turns the carried
 * keepsake into a permanent receipt. IsValid checks internal consistency, such as one use of each
 * day and place pair and one gift for each friend and design pair. ValidFor also cross-checks the
 * workshop's stone count and present, and the mountain approach day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace DradeRa.Community
{
    public sealed class HavenVolcanoKeepsakeSites : ScriptableObject
    {
        [SerializeField] private GameObject fallenStone;
        [SerializeField] private Vector3 firstPoint, secondPoint;
        [SerializeField] private Quaternion firstRotation, secondRotation;
        public GameObject FallenStone { get { return fallenStone; } }
        /// <summary>
        /// Any place other than 0 returns the second site.
        /// </summary>
        public Vector3 Point(int place) { return place == 0 ? firstPoint : secondPoint; }
        public Quaternion Rotation(int place) { return place == 0 ? firstRotation : secondRotation; }
        private static bool Finite(Vector3 p) { return float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z); }
        private static bool Unit(Quaternion q) { return float.IsFinite(q.x) && float.IsFinite(q.y) && float.IsFinite(q.z) && float.IsFinite(q.w) && Mathf.Abs(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w - 1) < .01f; }
        /// <summary>
        /// Both points must be higher than 13 and more than 40 apart. Both rotations must be finite
        /// with a squared norm within .01 of 1.
        /// </summary>
        public bool IsValid { get { return fallenStone && Finite(firstPoint) && Finite(secondPoint) && firstPoint.y > 13 && secondPoint.y > 13 && Vector3.Distance(firstPoint, secondPoint) > 40 && Unit(firstRotation) && Unit(secondRotation); } }
    }

    [Serializable] public sealed class HavenVolcanoKeepsakeState
    {
        /// <summary>
        /// Each stone records the day and place it was gathered from and the company mask present
        /// at the time.
        /// </summary>
        [Serializable] private sealed class Stone { public int day, company, place; }
        /// <summary>
        /// A receipt copies the source stone and craft data of the given keepsake and adds the day
        /// it was given.
        /// </summary>
        [Serializable] private sealed class Receipt { public HavenFriend recipient; public HavenGiftDesign design; public int collectedDay, collectedCompany, collectedPlace, craftedDay, givenDay; }
        /// <summary>
        /// consideredPlaces is a bit mask of the places, bit 0 or 1, already considered on findDay,
        /// so it ranges from 0 to 3. The day fields use -1 for not yet.
        /// </summary>
        [SerializeField] private int version = 1, consideredPlaces, findDay = -1, collectedDay = -1, craftedDay = -1;
        [SerializeField] private List<Stone> stones;
        [SerializeField] private List<Receipt> given;
        [SerializeField] private bool carrying;
        [SerializeField] private HavenFriend recipient;
        [SerializeField] private HavenGiftDesign design;
        [SerializeField] private int collectedCompany, collectedPlace;
        public static HavenVolcanoKeepsakeState Create() { return new HavenVolcanoKeepsakeState { stones = new List<Stone>(), given = new List<Receipt>() }; }
        public bool IsCarrying { get { return carrying; } }
        public int AvailableStones { get { return stones.Count; } }
        public int DistinctGifts { get { return given.Count; } }
        /// <summary>
        /// Returns -1 when nothing has been given, and otherwise the earliest givenDay.
        /// </summary>
        public int FirstGiftDay { get { return given.Count == 0 ? -1 : given.Min(r => r.givenDay); } }
        public HavenFriend Recipient { get { if (!carrying) throw new InvalidOperationException("No volcano keepsake carried."); return recipient; } }
        public HavenGiftDesign Design { get { if (!carrying) throw new InvalidOperationException("No volcano keepsake carried."); return design; } }
        public static bool IsDesign(HavenGiftDesign value) { return value == HavenGiftDesign.WarmStone || value == HavenGiftDesign.StonePath; }
        /// <summary>
        /// Midnight is excluded, since the empty, non-carrying state uses it as its placeholder
        /// recipient.
        /// </summary>
        private static bool Friend(HavenFriend value) { return value > HavenFriend.Midnight && value <= HavenFriend.Fern; }
        /// <summary>
        /// Bits 0 and 4 must be set, no bit above 7 may be set, and at most 4 bits may be set in
        /// total. Mask 17 passes with 2 bits, and 255 fails with 8.
        /// </summary>
        private static bool Company(int mask) { return mask >= 0 && (mask & 17) == 17 && (mask & ~255) == 0 && Enumerable.Range(0, 8).Count(i => (mask & (1 << i)) != 0) <= 4; }
        private static bool Place(int value) { return value >= 0 && value < 2; }
        public bool IsValid
        {
            get
            {
                // At most 12 stones and 14 receipts are allowed. No source may be after findDay,
                // each stone's day and place pair is distinct, and each receipt's recipient and
                // design pair is distinct.
                if (version != 1 || findDay < -1 || consideredPlaces < 0 || consideredPlaces > 3 || (findDay < 0 && consideredPlaces != 0) || stones == null || stones.Count > 12
                    || !stones.All(s => s != null && s.day >= 0 && s.day <= findDay && Company(s.company) && Place(s.place)) || stones.Select(s => new { s.day, s.place }).Distinct().Count() != stones.Count
                    || given == null || given.Count > 14 || !given.All(r => r != null && Friend(r.recipient) && IsDesign(r.design) && r.collectedDay >= 0 && r.collectedDay <= findDay && Company(r.collectedCompany) && Place(r.collectedPlace) && r.craftedDay >= r.collectedDay && r.givenDay >= r.craftedDay) || given.Select(r => new { r.recipient, r.design }).Distinct().Count() != given.Count) return false;
                // While carrying, the keepsake must name a valid friend and design that have not
                // yet been given. Otherwise every carried field must hold the reset values that
                // Give writes.
                bool valid = carrying ? Friend(recipient) && IsDesign(design) && collectedDay >= 0 && collectedDay <= findDay && Company(collectedCompany) && Place(collectedPlace) && craftedDay >= collectedDay && !HasGift(recipient, design)
                    : recipient == HavenFriend.Midnight && design == HavenGiftDesign.ShellChime && collectedDay == -1 && collectedCompany == 0 && collectedPlace == 0 && craftedDay == -1;
                return valid && UniqueSources && LatestSourcesConsidered;
            }
        }
        private bool LatestSourcesConsidered
        {
            get
            {
                // Any stone, receipt or carried keepsake sourced on findDay must have its place
                // bit set in consideredPlaces.
                return stones.All(s => s.day != findDay || (consideredPlaces & (1 << s.place)) != 0)
                    && given.All(r => r.collectedDay != findDay || (consideredPlaces & (1 << r.collectedPlace)) != 0)
                    && (!carrying || collectedDay != findDay || (consideredPlaces & (1 << collectedPlace)) != 0);
            }
        }
        private bool UniqueSources
        {
            get
            {
                // One day and place pair may source only one item, whether it is a stored stone, a
                // receipt or the carried keepsake.
                var sources = stones.Select(s => (s.day, s.place)).Concat(given.Select(r => (r.collectedDay, r.collectedPlace))).ToList();
                if (carrying) sources.Add((collectedDay, collectedPlace));
                return sources.Distinct().Count() == sources.Count;
            }
        }
        internal bool ValidFor(HavenGiftWorkshopState workshop, HavenWarmMountainState mountain)
        {
            // The state cannot hold more stones than the workshop's FallenStone material. Finding
            // needs a learned approach and may not come before ApproachDay, and every stored
            // source must be on or after that day.
            if (!IsValid || stones.Count > workshop.MaterialCount(HavenGiftMaterial.FallenStone)
                || (findDay >= 0 && (!mountain.LearnedApproach || findDay < mountain.ApproachDay))
                || !stones.All(s => s.day >= mountain.ApproachDay) || !given.All(r => r.collectedDay >= mountain.ApproachDay)) return false;
            // A carried keepsake must match the workshop's present exactly, with recipient, design
            // and the SharedAdventure reason.
            return !carrying || (collectedDay >= mountain.ApproachDay && workshop.HasPresent && workshop.Recipient == recipient && workshop.Design == design && workshop.Reason == HavenGiftReason.SharedAdventure);
        }
        /// <summary>
        /// Days cannot go backward past findDay, the craft day while carrying, or any gift day, and
        /// a place can be considered only once per day.
        /// </summary>
        public bool CanConsider(int day, int place) { return day >= 0 && day >= findDay && Place(place) && (day != findDay || (consideredPlaces & (1 << place)) == 0) && (!carrying || day >= craftedDay) && given.All(r => day >= r.givenDay); }
        /// <summary>
        /// A new day resets the mask. Consider(5,0) gives a mask of 1 and Consider(5,1) gives 3. A
        /// repeat of Consider(5,0) fails, and Consider(6,0) gives findDay 6 with a mask of 1.
        /// </summary>
        internal bool Consider(int day, int place) { if (!CanConsider(day, place)) return false; if (day != findDay) { findDay = day; consideredPlaces = 0; } consideredPlaces |= 1 << place; return true; }
        internal bool CanGather(int day, int place, int company) { return CanConsider(day, place) && Company(company) && stones.Count < 12; }
        /// <summary>
        /// Gather performs no check of its own, so callers must get true from CanGather with the
        /// same arguments first.
        /// </summary>
        internal void Gather(int day, int place, int company) { Consider(day, place); stones.Add(new Stone { day = day, place = place, company = company }); }
        public bool HasGift(HavenFriend friend, HavenGiftDesign form) { return given.Any(r => r.recipient == friend && r.design == form); }
        internal bool CanCraft(HavenFriend friend, HavenGiftDesign form, int day) { return Friend(friend) && IsDesign(form) && !carrying && !HasGift(friend, form) && stones.Count > 0 && day >= findDay && given.All(r => day >= r.givenDay); }
        internal void Craft(HavenFriend friend, HavenGiftDesign form, int day)
        {
            // Stones are appended in Gather, so index 0 is the oldest stone.
            var material = stones[0]; stones.RemoveAt(0);
            carrying = true; recipient = friend; design = form; collectedDay = material.day; collectedCompany = material.company; collectedPlace = material.place; craftedDay = day;
        }
        /// <summary>
        /// The same friend and design pair cannot be given twice.
        /// </summary>
        internal bool CanGive(HavenFriend friend, int day) { return carrying && friend == recipient && day >= craftedDay && !HasGift(friend, design); }
        internal void Give(int day)
        {
            given.Add(new Receipt { recipient = recipient, design = design, collectedDay = collectedDay, collectedCompany = collectedCompany, collectedPlace = collectedPlace, craftedDay = craftedDay, givenDay = day });
            // These reset values are the ones IsValid requires when nothing is carried.
            carrying = false; recipient = HavenFriend.Midnight; design = HavenGiftDesign.ShellChime; collectedDay = -1; collectedCompany = collectedPlace = 0; craftedDay = -1;
        }
        public bool TryLatest(HavenFriend friend, out HavenGiftDesign form, out int day, out int company)
        {
            // Because the comparison is >=, receipts tied on givenDay resolve to the one later in
            // the list.
            Receipt latest = null; foreach (Receipt r in given) if (r.recipient == friend && (latest == null || r.givenDay >= latest.givenDay)) latest = r;
            // With no receipt for the friend, the outputs are ShellChime, -1 and 0, and the method
            // returns false.
            form = latest == null ? HavenGiftDesign.ShellChime : latest.design; day = latest == null ? -1 : latest.givenDay; company = latest == null ? 0 : latest.collectedCompany; return latest != null;
        }
    }
}
