using System.Reflection;
using UnityEngine;

namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview
    {
        /// <summary>
        /// The player's dragon as the review steers it: its body, its controller, and the
        /// controller's private yaw, forward and vertical input fields.
        /// </summary>
        struct Controls
        {
            public Rigidbody body;
            public WowDragonController movement;
            public FieldInfo yaw;
            public FieldInfo forward;
            public FieldInfo vertical;
        }
    }
}
