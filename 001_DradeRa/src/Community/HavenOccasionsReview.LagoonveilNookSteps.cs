using System;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview
    {
        /// <summary>
        /// State of the nook steps in HavenOccasionsReview.LagoonveilAndMountainSteps.cs: the next
        /// step, the value handed out, and what the steps keep between them.
        /// </summary>
        private sealed partial class LagoonveilNookSteps
        {
            private int state;
            private object current;
            public HavenOccasionsReview review;
            public bool shoreOnly;
            private CommunityFriendJournal journal;
            private LagoonveilSites sites;
            private Vector3 start;
            private Vector3 shoreFacing;
            private float deadline;
            private int compassFrames;

            [System.Diagnostics.DebuggerHidden]
            public LagoonveilNookSteps(int initialState) { state = initialState; }

            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose() { }
        }
    }
}
