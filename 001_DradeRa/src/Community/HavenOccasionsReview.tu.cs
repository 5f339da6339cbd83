using System;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview
    {
        /// <summary>
        /// State of the nook steps in HavenOccasionsReview.38.cs: hdu the next step, hdv the value
        /// handed out, hdw the review, hdx the journal scope, hdy the sites, hdz the start point,
        /// hea the shore facing, heb the real-time deadline and hec the compass frame count.
        /// </summary>
        private sealed partial class tu
        {
            private int hdu;
            private object hdv;
            public HavenOccasionsReview hdw;
            public bool shoreOnly;
            private CommunityFriendJournal hdx;
            private LagoonveilSites hdy;
            private Vector3 hdz;
            private Vector3 hea;
            private float heb;
            private int hec;

            [System.Diagnostics.DebuggerHidden]
            public tu(int state) { hdu = state; }

            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose() { }
        }
    }
}
