using UnityEngine;

namespace DradeRa.Environments
{
    /// <summary>Marks a detail scene ready only after its authored land collision belongs to the loaded scene.</summary>
    public sealed class IslandDetailReady : MonoBehaviour
    {
        [SerializeField] private Collider land;
        public bool IsReady {
            get {
                if (!land || !land.enabled || !land.gameObject.activeInHierarchy) return false;
                // A mesh collider needs a shared mesh and a terrain collider needs terrain data;
                // any other collider type is never ready.
                return land is MeshCollider mesh ? mesh.sharedMesh : land is TerrainCollider terrain && terrain.terrainData;
            }
        }
    }
}
