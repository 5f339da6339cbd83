/*
 * Holds authored seat positions around a centre point for the two places, Haven and Pinewatch, and
 * checks their layout. IsValid runs one geometry test on both sets, and Centre and Seat pick a set
 * by place, throwing for any other place value. Seat indexes the arrays directly, so check IsValid
 * first: a null or short seat array otherwise only fails at lookup.
 */
using System;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed class HavenBirthdayGatheringSites : ScriptableObject
    {
        public const int Capacity = 4;
        [SerializeField] private Vector3 havenCentre, pinewatchCentre;
        [SerializeField] private Vector3[] havenSeats;
        [SerializeField] private Vector3[] pinewatchSeats;

        public bool IsValid => Valid(havenCentre, havenSeats) && Valid(pinewatchCentre, pinewatchSeats);
        public Vector3 Centre(HavenBirthdayPlace place) => place == HavenBirthdayPlace.Haven ? havenCentre : place == HavenBirthdayPlace.Pinewatch ? pinewatchCentre : throw new ArgumentOutOfRangeException(nameof(place));
        public Vector3 Seat(HavenBirthdayPlace place, int index)
        {
            if (index < 0 || index >= Capacity) throw new ArgumentOutOfRangeException(nameof(index));
            return place == HavenBirthdayPlace.Haven ? havenSeats[index] : place == HavenBirthdayPlace.Pinewatch ? pinewatchSeats[index] : throw new ArgumentOutOfRangeException(nameof(place));
        }
        private static bool Valid(Vector3 centre, Vector3[] seats)
        {
            if (!float.IsFinite(centre.sqrMagnitude) || seats == null || seats.Length != Capacity) return false;
            for (int i = 0; i < seats.Length; i++)
            {
                // Each seat must sit within 1.5 units vertically of the centre and 2 to 5 units
                // from it horizontally. For example, with the centre at (0,0,0), a seat at (3,1,4)
                // passes: the height gap is 1 and the radial distance is exactly 5.
                if (!float.IsFinite(seats[i].sqrMagnitude) || Mathf.Abs(seats[i].y - centre.y) > 1.5f) return false;
                float radial = Vector2.Distance(new Vector2(centre.x, centre.z), new Vector2(seats[i].x, seats[i].z));
                if (radial < 2f || radial > 5f) return false;
                // Comparing only against earlier seats tests each pair once. Any two seats closer
                // than 3.1 units on the horizontal plane fail the whole set.
                for (int j = 0; j < i; j++) if (Vector2.Distance(new Vector2(seats[i].x, seats[i].z), new Vector2(seats[j].x, seats[j].z)) < 3.1f) return false;
            }
            return true;
        }
    }
}
