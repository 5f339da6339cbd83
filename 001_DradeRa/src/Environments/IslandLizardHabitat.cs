/*
 * Walks an object through route points given in habitatGround's local space, snapping it onto that
 * collider's surface. It rests restingSeconds at each point, and also whenever the next step would
 * leave the collider, fall below minimumDryHeight, tilt too steeply, or change height too sharply.
 * An animator bool mirrors whether it is moving.
 */
using System;
using UnityEngine;

namespace DradeRa.Environments
{
    /// <summary>Short dry-ground patrol for an ambient lizard; it never competes with the player.</summary>
    public sealed class IslandLizardHabitat : MonoBehaviour
    {
        private static readonly int Moving = Animator.StringToHash("Moving");
        [SerializeField] private Vector3[] localRoute = Array.Empty<Vector3>();
        [SerializeField, Min(.01f)] private float walkingSpeed = .03f;
        [SerializeField, Min(1)] private float restingSeconds = 9f;
        [SerializeField] private Animator animator;
        [SerializeField] private Collider habitatGround;
        [SerializeField] private float minimumDryHeight = 10.7f;
        /// <summary>
        /// Index into localRoute. It wraps to 0 after the last point.
        /// </summary>
        private int destination;
        private float restingUntil;
        private bool moving;

        private void OnEnable() { restingUntil = Time.time + restingSeconds; SetMoving(false); }
        private void OnDisable() => SetMoving(false);

        private void SetMoving(bool value)
        {
            // The early return needs an initialized animator, so the bool is re-sent while the
            // animator is missing or not yet initialized.
            if (moving == value && animator && animator.isInitialized) return;
            moving = value;
            if (animator) animator.SetBool(Moving, value);
        }

        private void Update()
        {
            // A paused game, a missing ground, fewer than two route points, or an active rest all
            // hold the object still.
            if (Time.timeScale <= 0f || !habitatGround || localRoute == null || localRoute.Length < 2 || Time.time < restingUntil) { SetMoving(false); return; }
            // Height is zeroed so only the horizontal gap drives steering and arrival.
            var target = habitatGround.transform.TransformPoint(localRoute[destination]) - transform.position; target.y = 0f;
            // Arrival means within 0.1 units. With three points, destination goes 0, 1, 2 and back
            // to 0, and a new rest begins.
            if (target.sqrMagnitude < .01f) { destination = (destination + 1) % localRoute.Length; restingUntil = Time.time + restingSeconds; SetMoving(false); return; }
            // Min stops the step at the waypoint instead of overshooting it.
            var next = transform.position + target.normalized * Mathf.Min(target.magnitude, walkingSpeed * Time.deltaTime);
            // The ray starts 1.5 units above the step and reaches 3 units down. A normal.y below
            // 0.8 means a slope steeper than about 37 degrees. Any rise or drop over 0.12 also
            // triggers a rest.
            if (!habitatGround.Raycast(new Ray(next + Vector3.up * 1.5f, Vector3.down), out var surface, 3f) || surface.point.y < minimumDryHeight || surface.normal.y < .8f || Mathf.Abs(surface.point.y - transform.position.y) > .12f) {
                // Never push or cheat through a shoreline collider. Rest where the habitat remains trustworthy.
                restingUntil = Time.time + restingSeconds; SetMoving(false); return;
            }
            transform.position = surface.point;
            // Turns at most 60 degrees per second. target is non-zero here, since arrival was
            // handled above.
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(target.normalized), 60f * Time.deltaTime);
            SetMoving(true);
        }
    }
}
