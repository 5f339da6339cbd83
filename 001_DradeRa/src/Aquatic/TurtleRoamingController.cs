/*
 * Each frame it lets AquaticRoamingAgent advance the turtle across the ground plane, then decides
 * from ground height against water level whether it is on land. It picks a target height, eases
 * toward it, and turns the shell toward a heading laid onto the ground. It also chooses between
 * Rest, Crawl and Ambient animations. Without an Animator the component disables itself in Awake.
 */
using UnityEngine;

namespace DradeRa.Aquatic
{
    [RequireComponent(typeof(AquaticRoamingAgent))]
    public sealed class TurtleRoamingController : MonoBehaviour
    {
        [SerializeField] private Animator animator;
        [SerializeField, Tooltip("Measured underside height of the authored Crawl/Rest poses at unit turtle scale.")]
        private float landFootHeight = 0.0892142f;
        private AquaticRoamingAgent roaming;
        /// <summary>
        /// This starts null, so the first Update always crossfades into some state.
        /// </summary>
        private string animationState;
        /// <summary>
        /// Ramps between 0 and 1. It takes 0.8 seconds to change fully in either direction.
        /// </summary>
        private float landBlend;
        public bool OnLand { get; private set; }

        public void Configure(Animator value) => animator = value;

        private void Awake()
        {
            roaming = GetComponent<AquaticRoamingAgent>();
            if (!animator) { Debug.LogError("Turtle roaming requires an Animator.", this); enabled = false; }
        }

        private void Update()
        {
            if (!roaming.Navigation || !roaming.Profile) return;
            float dt = Time.deltaTime;
            roaming.SynchronizeBodyPosition();
            Vector3 position = roaming.Advance(dt);
            float water = roaming.Navigation.waterLevel;
            float support = roaming.GroundAt(position);
            // A shelf or bridge may overlap the local sample. Look just ahead as well so
            // terrain above the waterline does not remove the clearance underneath the shell.
            float nearbySupport = roaming.SupportAt(position + roaming.Heading * 1.5f);
            float pathSupport = Mathf.Max(roaming.SupportAt(position), nearbySupport);
            // Ground higher than 0.18 below the surface counts as land: with water 0, ground at
            // -0.1 is land and ground at -0.3 is not.
            OnLand = support > water - .18f;
            landBlend = Mathf.MoveTowards(landBlend, OnLand ? 1f : 0f, dt / .8f);
            Vector3 terrainNormal = roaming.GroundNormal(position);
            float groundY = support;
            if (OnLand)
            {
                // Eight probes on a ring around the body estimate the highest ground under the shell.
                for (int sample = 0; sample < 8; sample++)
                {
                    float angle = sample * Mathf.PI * .25f;
                    Vector3 world = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * .46f * transform.lossyScale.x;
                    // A sloped normal raises the sampled footprint when moving forward and lowers it on the rear edge.
                    float slopeDrop = -(terrainNormal.x * world.x + terrainNormal.z * world.z) / Mathf.Max(.1f, terrainNormal.y);
                    groundY = Mathf.Max(groundY, roaming.GroundAt(position + world) - slopeDrop);
                }
            }
            // With ground 1, scale 1 and full blend: 1 + .015 − .0892 ≈ 0.926.
            float landY = groundY + .015f - landFootHeight * transform.lossyScale.y * landBlend;
            // With water 0, support −5, clearance .3 and depth 2: max(−4.7, −2) = −2, then
            // min(−.48, −2) = −2.
            float waterY = OnLand ? landY : Mathf.Min(water - .48f, Mathf.Max(
                pathSupport + roaming.Profile.seabedClearance,
                water - roaming.DesiredDepth));
            // Seabed following ignores the desired depth but keeps the 0.48 cap under the surface.
            if (roaming.FollowSeabed && !OnLand) waterY = Mathf.Min(water - .48f, pathSupport + roaming.Profile.seabedClearance);
            if (roaming.BeachJourney && water - support < .55f) waterY = landY;
            position.y = Mathf.MoveTowards(transform.position.y, waterY, dt * (OnLand ? .5f : .8f));
            // Align a preset glide path with the terrain instead of driving a straight line through it.
            Vector3 normal = OnLand ? roaming.GroundNormal(position) : Vector3.up;
            Vector3 direction = Vector3.ProjectOnPlane(roaming.Heading, normal).normalized;
            if (!OnLand)
                direction.y = Mathf.Clamp((position.y - transform.position.y) / Mathf.Max(.001f, dt)
                    / roaming.Profile.cruiseSpeed, -.35f, .35f);
            if (direction.sqrMagnitude > .001f) transform.rotation = Quaternion.RotateTowards(
                transform.rotation, Quaternion.LookRotation(direction, normal), roaming.Profile.turnSpeed * dt);
            Vector3 step = position - transform.position;
            step.y = 0f;
            Vector3 facing = transform.forward;
            facing.y = 0f;
            // If the step would carry the shell backwards against its facing, the horizontal move
            // is dropped for this frame and only the height change applies.
            if (Vector3.Dot(step, facing) < 0f) { position.x = transform.position.x; position.z = transform.position.z; }
            transform.position = position;
            // Rest takes priority. Water shallower than 0.55 also plays Crawl.
            string requested = roaming.Resting ? "Rest" : OnLand || water - support < .55f ? "Crawl" : "Ambient";
            if (requested != animationState)
            {
                animator.CrossFadeInFixedTime(requested, .7f);
                animationState = requested;
            }
            animator.speed = requested == "Ambient" ? .85f : 1f;
        }
    }
}
