/*
 * Keeps a capped list of placed wood bundles, each with a unique id, a position and a facing, and
 * converts it to and from JSON with JsonUtility. TryRead and every change go through Valid, which
 * checks the version, the id counter, the 32-bundle limit, finite values and unique ids. Place and
 * Take refuse on a state that fails it, and ToJson throws rather than write one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DradeRa.Community
{
    [Serializable]
    public sealed class HavenGroundWoodState
    {
        public const int Capacity = 32;

        [Serializable]
        public sealed class Bundle
        {
            [SerializeField] private int id;
            [SerializeField] private Vector3 position;
            [SerializeField] private float yaw;

            public int Id => id;
            public Vector3 Position => position;
            public float Yaw => yaw;
            public Bundle(int identity, Vector3 point, float facing)
            {
                id = identity;
                position = point;
                yaw = facing;
            }
        }

        [SerializeField] private int version = 1;
        /// <summary>
        /// Ids come from this counter, which only grows, so a taken bundle's id is not reused.
        /// Valid requires every stored id to be below it.
        /// </summary>
        [SerializeField] private int nextId = 1;
        [SerializeField] private List<Bundle> bundles = new List<Bundle>();
        public IReadOnlyList<Bundle> Bundles => bundles;

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private static bool Finite(Vector3 point) => Finite(point.x) && Finite(point.y) && Finite(point.z);
        private bool Valid()
        {
            return version == 1 && nextId > 0 && bundles != null && bundles.Count <= Capacity
                && bundles.All(b => b != null && b.Id > 0 && b.Id < nextId
                    && Finite(b.Position) && Finite(b.Yaw))
                && bundles.Select(b => b.Id).Distinct().Count() == bundles.Count;
        }

        public static bool TryRead(string json, out HavenGroundWoodState state)
        {
            state = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                state = new HavenGroundWoodState();
                return true;
            }
            try
            {
                HavenGroundWoodState loaded = JsonUtility.FromJson<HavenGroundWoodState>(json);
                // A document without the bundles key, such as {}, is rejected even if it parses,
                // and an ArgumentException from parsing also gives false.
                if (json.Contains("\"bundles\"") == false || loaded == null || !loaded.Valid())
                    return false;
                state = loaded;
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public bool Place(Vector3 point, float yaw)
        {
            // The int.MaxValue check keeps nextId++ from overflowing into ids that Valid would
            // reject.
            if (!Valid() || bundles.Count >= Capacity || nextId == int.MaxValue
                || !Finite(point) || !Finite(yaw))
                return false;
            bundles.Add(new Bundle(nextId++, point, yaw));
            return true;
        }

        public bool Take(int id)
        {
            // Ids are unique under Valid, so RemoveAll removes one bundle or none, and an unknown
            // id returns false.
            return Valid() && bundles.RemoveAll(b => b.Id == id) == 1;
        }

        public string ToJson()
        {
            if (!Valid())
                throw new InvalidOperationException("Preserve damaged ground wood without changing it.");
            return JsonUtility.ToJson(this);
        }
    }
}
