/*
 * Records the day and company of two one-time events, reading the marker and then the viewpoint. A
 * day of -1 means the event has not happened. The viewpoint can only be recorded after the marker,
 * on the same day or later. IsValid guards both setters, so a corrupted record accepts no further
 * progress.
 */
using System;
using UnityEngine;

namespace DradeRa.Community
{
    /// <summary>Independent field memory for a human monument and a wordless vista.</summary>
    [Serializable] public sealed class HavenMountainMarkerState
    {
        [SerializeField] private int version = 1;
        [SerializeField] private int markerDay = -1;
        [SerializeField] private int viewpointDay = -1;
        [SerializeField] private int markerCompany;
        [SerializeField] private int viewpointCompany;

        public static HavenMountainMarkerState Create() => new HavenMountainMarkerState();
        public bool Interpreted => this.markerDay >= 0;
        public bool Completed => this.viewpointDay >= 0;
        public int MarkerDay => this.markerDay;
        public int ViewpointDay => this.viewpointDay;
        public int MarkerCompany => this.markerCompany;
        public int ViewpointCompany => this.viewpointCompany;

        private static bool Company(int mask)
        {
            // Bits 0 and 3 must both be set and nothing above bit 7. Size counts bits 1 to 7,
            // including bit 3. Mask 11 (bits 0, 1, 3) has size 2 and passes; mask 2 fails.
            if ((mask & 9) != 9 || (mask & ~0xff) != 0) return false;
            var size = 0;
            for (var bit = 1; bit < 8; bit++) if ((mask & (1 << bit)) != 0) size++;
            return size <= HavenJourneyPartyState.MaxCompanions;
        }

        /// <summary>
        /// An unset event must keep company 0. A set viewpoint also requires a set marker and a day
        /// no earlier than it.
        /// </summary>
        public bool IsValid => this.version == 1 && (this.Interpreted ? Company(this.markerCompany) : this.markerDay == -1 && this.markerCompany == 0) && (!this.Completed ? this.viewpointDay == -1 && this.viewpointCompany == 0 : this.Interpreted && this.viewpointDay >= this.markerDay && Company(this.viewpointCompany));
        /// <summary>
        /// Succeeds only once, for a non-negative day and a valid company.
        /// </summary>
        public bool Interpret(int day, int actualCompany) { if (!this.IsValid || this.Interpreted || day < 0 || !Company(actualCompany)) return false; this.markerDay = day; this.markerCompany = actualCompany; return true; }
        public bool ReadViewpoint(int day, int actualCompany) { if (!this.IsValid || !this.Interpreted || this.Completed || day < this.markerDay || !Company(actualCompany)) return false; this.viewpointDay = day; this.viewpointCompany = actualCompany; return true; }
    }
}
