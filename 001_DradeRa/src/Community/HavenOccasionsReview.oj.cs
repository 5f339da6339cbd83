using System;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview
    {
        /// <summary>
        /// The Lagoonveil walk scope: fkg is the review, fkh the cached lag check, and until the
        /// deadline of the current point (75 s when shoreOnly, else 300 s).
        /// </summary>
        private sealed partial class oj
        {
            public HavenOccasionsReview fkg;
            public Func<FollowMyLeader, bool> fkh;
            public CloudfernPhysicsReviewDriver driver;
            public DradeRa.Missions.MissionTimelineController timeline;
            public bool shoreOnly;
            public float until;

            /// <summary>
            /// The walk through points: kee is the next step, kef the value handed out, keg the
            /// scope, keh the points being walked, kei the index and kej the current point.
            /// </summary>
            internal sealed partial class aef
            {
                private int kee;
                private object kef;
                public oj keg;
                public Vector3[] points;
                public string phase;
                private Vector3[] keh;
                private int kei;
                private Vector3 kej;

                [System.Diagnostics.DebuggerHidden]
                public aef(int state) { kee = state; }

                [System.Diagnostics.DebuggerHidden]
                void IDisposable.Dispose() { keh = null; }
            }
        }
    }
}
