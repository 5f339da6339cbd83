/*
 * Holds named authored routes, each with a landing point and a destination point, as serialized
 * data.
 */
using UnityEngine;

namespace DradeRa.Environments
{
    public sealed class RiverCrossingApproaches : MonoBehaviour
    {
        [System.Serializable]
        public struct Route
        {
            public string name;
            public Vector3 landing;
            public Vector3 destination;
        }

        public Route[] routes;
    }
}
