/*
 * Asset holding measured dawn-breakfast positions, two path strings, and timing and distance
 * limits, with IsValid bounding each value. Configure takes positions and paths from the caller,
 * fills the numeric limits with fixed values and throws if the result fails IsValid.
 */
using System;
using System.Linq;
using UnityEngine;

namespace DradeRa.Community
{
    /// <summary>Measured bank, cooking approach, and standing points for dawn fire.</summary>
    [CreateAssetMenu(menuName = "DradeRa/Community/Dawn Breakfast Sites")]
    public sealed class HavenDawnBreakfastSites : ScriptableObject
    {
        [SerializeField] private Vector3 bank;
        [SerializeField] private Vector3 cookingApproach;
        [SerializeField] private Vector3[] standing;
        [SerializeField] private string schoolPath;
        [SerializeField] private string firePath;
        [SerializeField] private float wakeHour;
        [SerializeField] private float latestStartHour;
        [SerializeField] private float latestServeHour;
        [SerializeField] private float bankRadius;
        [SerializeField] private float watchRange;
        [SerializeField] private float sharingSeconds;

        public Vector3 Bank => bank;
        public Vector3 CookingApproach => cookingApproach;
        /// <summary>
        /// Indexes 0 to 3 are the usable range once IsValid holds; any other index throws from the
        /// array.
        /// </summary>
        public Vector3 Standing(int index) => standing[index];
        public string SchoolPath => schoolPath;
        public string FirePath => firePath;
        public float WakeHour => wakeHour;
        public float LatestStartHour => latestStartHour;
        public float LatestServeHour => latestServeHour;
        public float BankRadius => bankRadius;
        public float WatchRange => watchRange;
        public float SharingSeconds => sharingSeconds;
        /// <summary>
        /// Rejects NaN and either infinity; the Vector3 overload checks each component.
        /// </summary>
        private static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
        private static bool Finite(Vector3 v) => Finite(v.x) && Finite(v.y) && Finite(v.z);
        /// <summary>
        /// E.g. bank (0,0,0) with cookingApproach (10,2,0) passes, at a distance of about 10.2 and
        /// with a higher y; exactly four standing points are required.
        /// </summary>
        public bool IsValid =>
            Finite(bank) && Finite(cookingApproach) && Vector3.Distance(bank, cookingApproach) < 80f && cookingApproach.y >= bank.y && standing != null && standing.Length == 4
            && standing.All(p => Finite(p))
            && !string.IsNullOrWhiteSpace(schoolPath) && !string.IsNullOrWhiteSpace(firePath)
            && Finite(wakeHour) && wakeHour >= 0f
            && Finite(latestStartHour) && latestStartHour > wakeHour && latestStartHour < 6f
            && Finite(latestServeHour) && latestServeHour >= 6f && latestServeHour <= 10f
            && Finite(bankRadius) && bankRadius >= 4f && bankRadius <= 12f
            && Finite(watchRange) && watchRange >= 40f && watchRange <= 80f
            && Finite(sharingSeconds) && sharingSeconds >= 5f && sharingSeconds <= 20f;

        public void Configure(
            Vector3 bankPoint,
            Vector3 cookingPoint,
            Vector3[] places,
            string school,
            string fire)
        {
            bank = bankPoint; cookingApproach = cookingPoint;
            // Copies the array so later edits to the caller's array do not change the asset; null
            // stays null and fails IsValid.
            standing = places != null ? places.ToArray() : null;
            schoolPath = school; firePath = fire;
            // These fixed values sit inside IsValid's ranges (4.5 lies above 3.8 and below 6), so
            // only positions and paths can make Configure throw.
            wakeHour = 3.8f; latestStartHour = 4.5f; latestServeHour = 8.5f;
            bankRadius = 8f; watchRange = 75f; sharingSeconds = 8f;
            if (!IsValid) throw new ArgumentException("Invalid measured dawn breakfast sites.");
        }
    }
}
