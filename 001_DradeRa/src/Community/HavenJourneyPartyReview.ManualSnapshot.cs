/*
 * Groups timing, location, mission, position, state-flag and party values into one serializable
 * record nested in the review component.
 */
using System;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenJourneyPartyReview : MonoBehaviour
    {
        /// <summary>
        /// Private and nested, so only HavenJourneyPartyReview's code can use it; Serializable lets
        /// Unity serialize its public fields.
        /// </summary>
        [Serializable]
        private sealed class ManualSnapshot
        {
            public float seconds;
            public float timeScale;
            public string site;
            public string roof;
            public string visitStage;
            public string missionMode;
            public string missionId;
            public Vector2 briefingScroll;
            public Vector3 player;
            public Vector3 camera;
            public bool grounded;
            public bool normalMovement;
            public bool muted;
            public bool campActive;
            public bool campSettled;
            public int partyMask;
            public string[] residents;
        }
    }
}
