using System;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview
    {
        /// <summary>
        /// The Lagoonveil walk scope: isLagging is the cached lag check, and until is the deadline
        /// of the current point (75 s when shoreOnly, else 300 s).
        /// </summary>
        private sealed partial class LagoonveilWalkScope
        {
            public HavenOccasionsReview review;
            public Func<FollowMyLeader, bool> isLagging;
            public CloudfernPhysicsReviewDriver driver;
            public DradeRa.Missions.MissionTimelineController timeline;
            public bool shoreOnly;
            public float until;

            /// <summary>
            /// The walk through points: state is the next step, current the value handed out, outer
            /// the scope and walked the points being walked.
            /// </summary>
            internal sealed partial class PointWalk
            {
                private int state;
                private object current;
                public LagoonveilWalkScope outer;
                public Vector3[] points;
                public string phase;
                private Vector3[] walked;
                private int index;
                private Vector3 point;

                [System.Diagnostics.DebuggerHidden]
                public PointWalk(int initialState) { state = initialState; }

                [System.Diagnostics.DebuggerHidden]
                void IDisposable.Dispose() { walked = null; }
            }
        }
    }
}
