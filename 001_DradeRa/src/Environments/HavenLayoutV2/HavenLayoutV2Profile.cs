/*
 * Authorable asset for layout settings: a version string, a seed, a water height, three milestone
 * reference textures, and arrays of zones, routes, anchors and camera bookmarks. Everything is
 * read-only through properties, and the arrays are returned without copying. ReferenceFor picks
 * one texture from a milestone value.
 */
using System;
using UnityEngine;

namespace DradeRa.Environments.HavenLayoutV2
{
    [CreateAssetMenu(menuName = "DradeRa/Haven Layout V2 Profile", fileName = "HavenLayoutV2Profile")]
    public sealed class HavenLayoutV2Profile : ScriptableObject
    {
        /// <summary>
        /// This default applies only to newly created assets; saved assets keep their serialized
        /// value.
        /// </summary>
        [SerializeField] private string profileVersion = "phase-0-preview-v1";
        [SerializeField] private int deterministicSeed = 271828;
        [SerializeField] private float waterLevel = 10.25f;
        [SerializeField] private Texture2D earlyReference;
        [SerializeField] private Texture2D midStageReference;
        [SerializeField] private Texture2D matureReference;
        /// <summary>
        /// The arrays start empty rather than null, so a fresh asset can be enumerated without null
        /// checks.
        /// </summary>
        [SerializeField] private HavenLayoutZone[] zones = Array.Empty<HavenLayoutZone>();
        [SerializeField] private HavenLayoutRoute[] routes = Array.Empty<HavenLayoutRoute>();
        [SerializeField] private HavenLayoutAnchorDefinition[] anchors = Array.Empty<HavenLayoutAnchorDefinition>();
        [SerializeField] private HavenLayoutCameraBookmark[] cameraBookmarks = Array.Empty<HavenLayoutCameraBookmark>();

        public string ProfileVersion => profileVersion;
        public int DeterministicSeed => deterministicSeed;
        public float WaterLevel => waterLevel;
        public HavenLayoutZone[] Zones => zones;
        public HavenLayoutRoute[] Routes => routes;
        public HavenLayoutAnchorDefinition[] Anchors => anchors;
        public HavenLayoutCameraBookmark[] CameraBookmarks => cameraBookmarks;

        /// <summary>
        /// MidStage and Mature return their own textures. Every other milestone value, including
        /// undefined ones, falls to the default branch and returns earlyReference. Any field left
        /// unassigned returns null.
        /// </summary>
        public Texture2D ReferenceFor(HavenLayoutMilestone milestone)
        {
            switch (milestone)
            {
                case HavenLayoutMilestone.MidStage:
                    return midStageReference;
                case HavenLayoutMilestone.Mature:
                    return matureReference;
                default:
                    return earlyReference;
            }
        }
    }
}
