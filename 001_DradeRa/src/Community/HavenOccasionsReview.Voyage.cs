using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview : MonoBehaviour
    {
        /// <summary>
        /// One scripted step of the voyage party: the disabled player controller is fed a heading
        /// toward target, a forward input and a vertical (rise) input, and runs its physics step.
        /// Each new physics sample then checks that no actor jumped since the last one and
        /// records which actors were seen swimming (player first, then the friends in order).
        /// </summary>
        void TickBamboohushVoyage(Vector3 target, float input, float rise)
        {
            Vector3 direction = Vector3.ProjectOnPlane(target - voyagePlayer.position, Vector3.up);
            if (input > 0f && direction.sqrMagnitude > .001f)
                typeof(WowDragonController).GetField("yaw", Private)
                    .SetValue(voyageMovement, Quaternion.LookRotation(direction).eulerAngles.y);
            typeof(WowDragonController).GetField("forwardInput", Private).SetValue(voyageMovement, input);
            typeof(WowDragonController).GetField("strafeInput", Private).SetValue(voyageMovement, 0f);
            typeof(WowDragonController).GetField("turnInput", Private).SetValue(voyageMovement, 0f);
            typeof(WowDragonController).GetField("verticalInput", Private).SetValue(voyageMovement, rise);
            typeof(WowDragonController).GetField("rightMouseHeld", Private).SetValue(voyageMovement, true);
            typeof(WowDragonController).GetMethod("FixedUpdate", Private).Invoke(voyageMovement, null);
            typeof(WowDragonController).GetMethod("LateUpdate", Private).Invoke(voyageMovement, null);
            if (Time.fixedTime <= voyagePreviousPhysicsTime) return;
            float elapsed = Time.fixedTime - voyagePreviousPhysicsTime;
            Vector3[] now = voyageFriends.Select(f => f.transform.position)
                .Prepend(voyagePlayer.position).ToArray();
            for (int i = 0; i < now.Length; i++)
            {
                // A continuous actor covers at most 30 m/s (1 m floor); more is a relocation.
                if (Vector3.Distance(now[i], voyagePrevious[i]) > Mathf.Max(1f, 30f * elapsed))
                    throw new InvalidOperationException("voyage actor " + i + " jumped from "
                        + voyagePrevious[i] + " to " + now[i] + " within one physics sample");
                voyageSawSwimming[i] |= i == 0 ? voyageMovement.IsSwimming
                    : voyageFollowers[i - 1].IsSharingSwimming;
            }
            voyagePrevious = now;
            voyagePreviousPhysicsTime = Time.fixedTime;
            voyageSteps++;
        }

        /// <summary>
        /// Holds the player still (beforeTick runs first on every step) for up to 30 real
        /// seconds until every follower has caught up, then requires the regrouped company.
        /// </summary>
        IEnumerator RegroupBamboohushVoyage(Action beforeTick = null)
        {
            bool Straggling(FollowMyLeader f) => f.HasJourneyFormation
                ? PlanarDistance(f.transform.position, voyagePlayer.position) > f.catchUpStartDistance
                    && PlanarDistance(f.transform.position, f.DesiredJourneyTarget) > f.catchUpStartDistance
                : PlanarDistance(f.transform.position, voyagePlayer.position) > f.TeleportDistance * 0.5f;
            float deadline = Time.realtimeSinceStartup + 30f;
            while (voyageFollowers.Any(Straggling) && Time.realtimeSinceStartup < deadline)
            {
                beforeTick?.Invoke();
                TickBamboohushVoyage(voyagePlayer.position, 0f, 0f);
                yield return MountainPhysicsFrame();
            }
            Require(!voyageFollowers.Any(Straggling), "voyage company regroups around the player");
        }
    }
}
