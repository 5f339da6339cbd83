using System;
using System.Collections;
using System.Collections.Generic;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview
    {
        /// <summary>
        /// The mountain marker steps: hek is the next step and hel the value handed out. The
        /// steps themselves are those of RunMountainMarker, which this steps in turn.
        /// </summary>
        private sealed partial class tw
        {
            private IEnumerator steps;

            bool IEnumerator.MoveNext()
            {
                if (hek == 0)
                {
                    hek = 1;
                    steps = hem.RunMountainMarker();
                }
                if (hek != 1 || !steps.MoveNext())
                {
                    hek = -1;
                    return false;
                }
                hel = steps.Current;
                return true;
            }

            object IEnumerator<object>.Current { get { return hel; } }
            /// <summary>Restarting is not supported; a fresh instance is needed to run again.</summary>
            void IEnumerator.Reset() { throw new NotSupportedException(); }
            object IEnumerator.Current { get { return hel; } }
        }
    }
}
