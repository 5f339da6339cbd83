/*
 * Stores four seats around a centre for each place, plus a seven-point flight path that loops out
 * from and back to seat 1. IsValid checks both places with the same seat and path rules. Seat and
 * Flight pick data by place and throw for other values. Flight hands out a clone, so callers
 * cannot change the asset's array.
 */
using System;
using System.Linq;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed class HavenBirthdayThankYouSites : ScriptableObject
    {
        [SerializeField] private Vector3 havenCentre, pinewatchCentre;
        [SerializeField] private Vector3[] havenSeats;
        [SerializeField] private Vector3[] pinewatchSeats;
        [SerializeField] private Vector3[] havenFlight;
        [SerializeField] private Vector3[] pinewatchFlight;
        public bool IsValid => Valid(havenCentre, havenSeats, havenFlight) && Valid(pinewatchCentre, pinewatchSeats, pinewatchFlight);
        public Vector3 Centre(HavenBirthdayPlace place) => place == HavenBirthdayPlace.Haven ? havenCentre : place == HavenBirthdayPlace.Pinewatch ? pinewatchCentre : throw new ArgumentOutOfRangeException(nameof(place));
        public Vector3 Seat(HavenBirthdayPlace place, int index) { if (index < 0 || index >= 4) throw new ArgumentOutOfRangeException(nameof(index)); return Seats(place)[index]; }
        public Vector3[] Flight(HavenBirthdayPlace place) => (Vector3[])FlightData(place).Clone();
        private Vector3[] Seats(HavenBirthdayPlace place) => place == HavenBirthdayPlace.Haven ? havenSeats : place == HavenBirthdayPlace.Pinewatch ? pinewatchSeats : throw new ArgumentOutOfRangeException(nameof(place));
        private Vector3[] FlightData(HavenBirthdayPlace place) => place == HavenBirthdayPlace.Haven ? havenFlight : place == HavenBirthdayPlace.Pinewatch ? pinewatchFlight : throw new ArgumentOutOfRangeException(nameof(place));
        private static bool Valid(Vector3 centre, Vector3[] seats, Vector3[] flight)
        {
            if (!float.IsFinite(centre.sqrMagnitude) || seats == null || seats.Length != 4 || flight == null || flight.Length != 7) return false;
            for (int i = 0; i < seats.Length; i++)
            {
                // Seats must be within 0.7 units vertically of the centre, at most 6.1 units from
                // it horizontally, and at least 3.2 units apart horizontally.
                if (!float.IsFinite(seats[i].sqrMagnitude) || Mathf.Abs(seats[i].y - centre.y) > 0.7f || Vector3.ProjectOnPlane(seats[i] - centre, Vector3.up).magnitude > 6.1f) return false;
                for (int j = 0; j < i; j++) if (Vector3.ProjectOnPlane(seats[i] - seats[j], Vector3.up).magnitude < 3.2f) return false;
            }
            // The flight must start and end within 0.01 units of seat 1.
            if (Vector3.Distance(flight[0], seats[1]) > 0.01f || Vector3.Distance(flight[flight.Length - 1], seats[1]) > 0.01f) return false;
            float length = 0f;
            for (int i = 0; i < flight.Length; i++)
            {
                // Every point stays between just below the start height and 12 units above it, and
                // within 12 units of the start horizontally. Segment lengths are summed along the
                // way.
                if (!float.IsFinite(flight[i].sqrMagnitude) || flight[i].y < flight[0].y - 0.01f || flight[i].y > flight[0].y + 12f || Vector3.ProjectOnPlane(flight[i] - flight[0], Vector3.up).magnitude > 12f) return false;
                if (i > 0) length += Vector3.Distance(flight[i], flight[i - 1]);
            }
            // The total path length must be between 30 and 65 units. With seven points,
            // Skip(1).Take(5) covers every point except the two ends, and each must be at least 3
            // units above the start.
            return length >= 30f && length <= 65f && flight.Skip(1).Take(5).All(p => p.y >= flight[0].y + 3f);
        }
    }
}
