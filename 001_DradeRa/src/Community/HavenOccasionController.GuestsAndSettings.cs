/*
 * Holds the data side of the Haven occasion controller: the eight birthday mission ids, the
 * per-guest records for family and gathering guests, the picnic action choices, the
 * inspector-tuned distances and timings, and the fixed-size arrays and lists that hold residents,
 * visuals and gifts. Array slots and dictionary entries start empty or null until filled.
 */
using System.Collections.Generic;
using UnityEngine;
using DradeRa.Creatures.Dragonettes;
using DradeRa.UI;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionController : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>
        /// Eight ids, the same count as the eight slots in keptGiftVisuals, keptGiftDesigns and
        /// meetingFriends.
        /// </summary>
        private static readonly string[] BirthdayMissionIds =
        {
            "haven-something-worth-celebrating",
            "haven-secret-for-gale",
            "haven-whos-coming",
            "haven-what-the-tide-leaves",
            "haven-flowers-that-hear-the-wind",
            "haven-made-for-someone",
            "haven-gales-kind-of-birthday",
            "haven-around-the-campfire"
        };

        /// <summary>
        /// Mutable per-guest record; its fields are plain public state with no checks of their own.
        /// </summary>
        private sealed class FamilyGuest
        {
            public DragonetteRecoveryController Resident;
            public HatchlingLocomotionAnimator[] Animators;
            public Transform Seat;
            public bool Arrived;
            public bool Following;
            public int AssignmentToken;
            public float RetryAt;
        }

        /// <summary>
        /// Tracks one gathering guest's walk: Route holds waypoints and Next is the index of the
        /// waypoint still to reach.
        /// </summary>
        private sealed class GatheringGuest
        {
            public DragonetteRecoveryController Recovery;
            public DragonetteIdentity Identity;
            public DragonetteCareController Care;
            public DragonetteSocialActivityController Social;
            public global::FollowMyLeader Follower;
            public DragonetteActivityBrain Brain;
            public DragonetteDevelopmentStage Stage;
            public HatchlingLocomotionAnimator[] Animators;
            public HavenActivitySlot Slot;
            public Vector3[] Route;
            public int Next;
            public float LastProgress;
            /// <summary>
            /// Starts at positive infinity, so the first measured remaining distance is always
            /// smaller and becomes the best so far.
            /// </summary>
            public float BestRemaining = float.PositiveInfinity;

            /// <summary>
            /// True once Next reaches the route's length: with three waypoints, Next 0 to 2 means
            /// still walking and 3 means arrived. An empty route counts as arrived at once, and a
            /// null Route throws.
            /// </summary>
            public bool Arrived { get { return Next >= Route.Length; } }
        }

        /// <summary>
        /// None is 0, so a field of this type that has not been set reads as None.
        /// </summary>
        private enum PicnicAction
        {
            None = 0,
            Meal = 1,
            Company = 2,
            Swimming = 3
        }

        /// <summary>
        /// Min(2) keeps inspector values at 2 or above; the 18 default applies only until the
        /// serialized value overrides it.
        /// </summary>
        [SerializeField, Min(2f), Tooltip("Choose gift-finding journeys near the path-facing Nesting Tree arrival at Haven.")] private float journeyPlanningRadius = 18f;
        [SerializeField, Min(2f)] private float gatheringParticipationRadius = 7f;
        [SerializeField, Min(0.1f)] private float gatheringArrivalDistance = 0.4f;
        [SerializeField, Min(1f)] private float gatheringApproachTimeout = 30f;
        /// <summary>
        /// Range limits the inspector slider to between 0.025 and 0.25.
        /// </summary>
        [SerializeField, Range(0.025f, 0.25f)] private float gatheringFootHeightTolerance = 0.12f;
        [SerializeField, Min(1f)] private float gatheringMealSeconds = 8f;
        [SerializeField, Min(1f)] private float thankYouViewingSeconds = 8f;
        [SerializeField, Min(0.5f)] private float thankYouViewRadius = 2.5f;

        private readonly Dictionary<HavenFriend, DragonetteIdentity> communityFriends = new Dictionary<HavenFriend, DragonetteIdentity>();
        /// <summary>
        /// Fixed at seven slots, each null until a guest is assigned.
        /// </summary>
        private readonly FamilyGuest[] familyGuests = new FamilyGuest[7];
        private readonly List<DragonetteRecoveryController> fernGuests = new List<DragonetteRecoveryController>();
        private readonly Transform[] movingFlowers = new Transform[13];
        private readonly List<GatheringGuest> gatheringGuests = new List<GatheringGuest>();
        private readonly GameObject[] keepsakeFinds = new GameObject[2];
        private readonly GameObject[] keptGiftVisuals = new GameObject[8];
        private readonly HavenGiftDesign[] keptGiftDesigns = new HavenGiftDesign[8];
        private readonly DragonetteIdentity[] meetingFriends = new DragonetteIdentity[8];
        private readonly List<DragonetteRecoveryController> picnicGuests = new List<DragonetteRecoveryController>();
        private readonly List<HatchlingLocomotionAnimator[]> picnicAnimators = new List<HatchlingLocomotionAnimator[]>();
        /// <summary>
        /// Thirteen slots, the same length as movingFlowers.
        /// </summary>
        private readonly Quaternion[] flowerRest = new Quaternion[13];
        private readonly GameObject[] restorationArt = new GameObject[3];
        private readonly DragonetteRecoveryController[] restorationHelpers = new DragonetteRecoveryController[2];
        private readonly GameObject[] shoreVisuals = new GameObject[3];
        /// <summary>
        /// Starts at -1 rather than 0, so it differs from a day numbered 0.
        /// </summary>
        private int shownShoreDay = -1;
    }
}
