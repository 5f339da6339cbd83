/*
 * Holds the companions chosen for a journey as a small versioned record that round-trips through
 * Unity's JsonUtility. TryRead and ToJson both check Valid, so a record breaking the party rules
 * is never accepted from text or written back out. TryInvite applies the same rules to each
 * addition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DradeRa.Community
{
    [Serializable] public sealed class HavenJourneyPartyState
    {
        /// <summary>
        /// Only version 1 passes Valid, even though CurrentVersion is declared here.
        /// </summary>
        public const int CurrentVersion = 1, MaxCompanions = 3;
        [SerializeField] private int version;
        [SerializeField] private List<HavenFriend> companions;
        public IReadOnlyList<HavenFriend> Companions => this.companions.AsReadOnly();
        /// <summary>
        /// Bit 0 is always set, then one bit per companion at its enum value; companions 2 and 5
        /// give 1 | 4 | 32 = 37.
        /// </summary>
        public int ParticipantMask => this.companions.Aggregate(1, (int mask, HavenFriend friend) => mask | 1 << (int)friend);
        public static HavenJourneyPartyState Create() => new HavenJourneyPartyState { version = 1, companions = new List<HavenFriend>() };

        /// <summary>
        /// The party must be version 1 with a non-null list of at most three companions. None may
        /// be Midnight or undefined, and none may repeat.
        /// </summary>
        private bool Valid() => this.version == 1 && this.companions != null && this.companions.Count <= MaxCompanions && this.companions.All((HavenFriend friend) => friend != HavenFriend.Midnight && Enum.IsDefined(typeof(HavenFriend), friend)) && this.companions.Distinct().Count() == this.companions.Count;
        /// <summary>
        /// Blank or whitespace text yields a fresh empty party and true. Unparseable or invalid
        /// text yields false with state left null, so the caller can tell a broken record from a
        /// missing one.
        /// </summary>
        public static bool TryRead(string json, out HavenJourneyPartyState state) { state = null; if (string.IsNullOrWhiteSpace(json)) { state = Create(); return true; } try { var parsed = JsonUtility.FromJson<HavenJourneyPartyState>(json); if (parsed == null || !parsed.Valid()) return false; state = parsed; return true; } catch (ArgumentException) { return false; } }
        /// <summary>
        /// Throwing here keeps an invalid party from overwriting a saved record.
        /// </summary>
        public string ToJson() { if (!this.Valid()) throw new InvalidOperationException("Invalid journey party; preserve the saved record."); return JsonUtility.ToJson(this); }
        public bool Contains(HavenFriend friend) => this.companions.Contains(friend);
        /// <summary>
        /// Returns false without changing anything for Midnight, undefined, duplicate friends or a
        /// full party.
        /// </summary>
        public bool TryInvite(HavenFriend friend) { if (friend == HavenFriend.Midnight || !Enum.IsDefined(typeof(HavenFriend), friend) || this.companions.Count >= MaxCompanions || this.companions.Contains(friend)) return false; this.companions.Add(friend); return true; }
        /// <summary>
        /// Returns false when the friend was not in the party.
        /// </summary>
        public bool Dismiss(HavenFriend friend) => this.companions.Remove(friend);
    }
}
