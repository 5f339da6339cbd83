/*
 * Wraps the Walk coroutine in a hand-written iterator. The first MoveNext creates Walk and each
 * later call forwards its next yielded frame through current. When Walk finishes, state becomes -1
 * and every further call returns false. Walk visits the points in order, steering scope.driver
 * once per physics frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Environments;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview
    {
        /// <summary>
        /// The walk of CloudfernWelcomeScope.WalkRoute: points and phase are the route. Each
        /// point gets 300 real seconds; the player waits (steer without moving) while an idle
        /// follower straggles, unless the party is gathering, and must end within 0.8 of it.
        /// </summary>
        private sealed class WelcomeRouteWalk : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            private IEnumerator steps;
            public CloudfernWelcomeScope scope;
            public Vector3[] points;
            public string phase;

            [System.Diagnostics.DebuggerHidden]
            public WelcomeRouteWalk(int initialState) { state = initialState; }

            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose() { steps = null; }

            bool IEnumerator.MoveNext()
            {
                // Walk is created lazily on the first MoveNext, so scope, points and phase must be
                // set before enumeration starts.
                if (state == 0) { state = 1; steps = Walk(); }
                if (state != 1 || !steps.MoveNext()) { state = -1; return false; }
                current = steps.Current;
                return true;
            }

            private IEnumerator Walk()
            {
                HavenOccasionsReview review = scope.review;
                foreach (Vector3 point in points)
                {
                    float deadline = Time.realtimeSinceStartup + 300f;
                    // Arrival stops the loop at 0.7 m, inside the 0.8 m check below. A point
                    // reached normally therefore passes, and only a deadline exit can fail.
                    while (PlanarDistance(review.voyagePlayer.position, point) > 0.7f && Time.realtimeSinceStartup < deadline)
                    {
                        bool straggling = !CloudfernGroundRoutes.IsGathering(review.voyagePlayer)
                            && review.voyageFollowers.Where(scope.IsFollowerIdle).Any(scope.IsFollowerStraggling);
                        scope.driver.Steer(point, !straggling);
                        yield return review.MountainPhysicsFrame();
                    }
                    // With the flag false the driver steers without moving, so the player holds at
                    // the point while Require measures it.
                    scope.driver.Steer(point, false);
                    review.Require(PlanarDistance(review.voyagePlayer.position, point) < 0.8f, "continuous " + phase + " reaches " + point);
                }
            }

            object IEnumerator<object>.Current { get { return current; } }
            /// <summary>
            /// Reset is unsupported, so walking the route again needs a new instance.
            /// </summary>
            void IEnumerator.Reset() { throw new NotSupportedException(); }
            object IEnumerator.Current { get { return current; } }
        }
    }
}
