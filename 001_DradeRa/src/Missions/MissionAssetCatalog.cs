/*
 * Serializable data contracts for a catalog asset. The catalog lists missions and, for each world
 * asset, its expected placement and its incomplete and complete visuals. MissionAssetCatalog holds
 * arrays of both contract kinds plus a schema version and a scene path. Code can only read these
 * types, since every value comes from the serialized asset. Array getters substitute an empty
 * array when the serialized field is null, so callers can iterate without checks.
 */
using System;
using UnityEngine;

#nullable enable

namespace DradeRa.Missions
{
    /// <summary>
    /// One visual state of a world asset: the expected object name, the counts of renderers, lights
    /// and colliders, and the prefab, mesh and material paths it uses.
    /// </summary>
    [Serializable]
    public sealed class MissionAssetVisualContract
    {
        [SerializeField]
        private string[] prefabAssetPaths = Array.Empty<string>();

        [SerializeField]
        private string[] meshAssetPaths = Array.Empty<string>();

        [SerializeField]
        private string[] materialAssetPaths = Array.Empty<string>();

        /// <summary>
        /// Unlike the array getters, the string getters have no fallback and return the field as
        /// stored.
        /// </summary>
        [SerializeField]
        private string objectName;

        [SerializeField]
        private int rendererCount;

        [SerializeField]
        private int lightCount;

        [SerializeField]
        private int colliderCount;

        public string ObjectName => objectName;
        public int RendererCount => rendererCount;
        public int LightCount => lightCount;
        public int ColliderCount => colliderCount;
        public string[] PrefabAssetPaths => prefabAssetPaths ?? Array.Empty<string>();
        public string[] MeshAssetPaths => meshAssetPaths ?? Array.Empty<string>();
        public string[] MaterialAssetPaths => materialAssetPaths ?? Array.Empty<string>();
    }

    /// <summary>
    /// One placed world asset: its mission, component type, activity, hierarchy path, world
    /// transform, and the visual it should show before and after completion.
    /// </summary>
    [Serializable]
    public sealed class MissionWorldAssetContract
    {
        [SerializeField]
        private string key;

        [SerializeField]
        private string missionId;

        [SerializeField]
        private string componentType;

        /// <summary>
        /// This stays -1 unless the asset sets an activity.
        /// </summary>
        [SerializeField]
        private int activityId = -1;

        [SerializeField]
        private string hierarchyPath;

        [SerializeField]
        private Vector3 worldPosition;

        [SerializeField]
        private Quaternion worldRotation = Quaternion.identity;

        [SerializeField]
        private Vector3 localScale = Vector3.one;

        /// <summary>
        /// Min only limits edits made in the inspector to 0.01 or more; a value written any other
        /// way is not clamped.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        private float positionTolerance = 0.15f;

        [SerializeField]
        private MissionAssetVisualContract incompleteVisual;

        [SerializeField]
        private MissionAssetVisualContract completeVisual;

        public string Key => key;
        public string MissionId => missionId;
        public string ComponentType => componentType;
        public int ActivityId => activityId;
        public string HierarchyPath => hierarchyPath;
        public Vector3 WorldPosition => worldPosition;
        public Quaternion WorldRotation => worldRotation;
        public Vector3 LocalScale => localScale;
        public float PositionTolerance => positionTolerance;
        public MissionAssetVisualContract IncompleteVisual => incompleteVisual;
        public MissionAssetVisualContract CompleteVisual => completeVisual;
    }

    /// <summary>
    /// A per-mission entry pairing a mission id with its definition asset path and a count of world
    /// assets.
    /// </summary>
    [Serializable]
    public sealed class MissionDefinitionContract
    {
        [SerializeField]
        private string missionId;

        [SerializeField]
        private string definitionAssetPath;

        [SerializeField]
        private int worldAssetCount;

        public string MissionId => missionId;
        public string DefinitionAssetPath => definitionAssetPath;
        public int WorldAssetCount => worldAssetCount;
    }

    /// <summary>
    /// Serializable catalog of the missions and the world assets they expect.
    /// </summary>
    [CreateAssetMenu(
        menuName = "DradeRa/Missions/Mission Asset Catalog",
        fileName = "MissionAssetCatalog")]
    public sealed class MissionAssetCatalog : ScriptableObject
    {
        /// <summary>
        /// New catalogs start at 1; code here only exposes the value.
        /// </summary>
        [SerializeField]
        private int schemaVersion = 1;

        [SerializeField]
        private string authoritativeScenePath = "Assets/CartoonDargonVerySmall.unity";

        [SerializeField]
        private MissionDefinitionContract[] missions = Array.Empty<MissionDefinitionContract>();

        [SerializeField]
        private MissionWorldAssetContract[] worldAssets = Array.Empty<MissionWorldAssetContract>();

        public int SchemaVersion => schemaVersion;
        public string AuthoritativeScenePath => authoritativeScenePath;
        public MissionDefinitionContract[] Missions => missions ?? Array.Empty<MissionDefinitionContract>();
        public MissionWorldAssetContract[] WorldAssets => worldAssets ?? Array.Empty<MissionWorldAssetContract>();
    }
}
