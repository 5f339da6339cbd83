using System;
using System.Collections;
using System.Collections.Generic;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview
    {
        /// <summary>
        /// The mountain marker steps: state is the next step and current the value handed out. The
        /// steps themselves are those of RunMountainMarker, which this steps in turn.
        /// </summary>
        private sealed partial class MountainMarkerSteps
        {
            private IEnumerator steps;

            bool IEnumerator.MoveNext()
            {
                if (state == 0)
                {
                    state = 1;
                    steps = review.RunMountainMarker();
                }
                if (state != 1 || !steps.MoveNext())
                {
                    state = -1;
                    return false;
                }
                current = steps.Current;
                return true;
            }

            object IEnumerator<object>.Current { get { return current; } }
            /// <summary>Restarting is not supported; a fresh instance is needed to run again.</summary>
            void IEnumerator.Reset() { throw new NotSupportedException(); }
            object IEnumerator.Current { get { return current; } }
        }
    }
}
