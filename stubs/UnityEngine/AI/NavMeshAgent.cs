// Stand-in for the engine: NavMeshAgent, written from the game's calls. The agent keeps its settings; with no navmesh
// it is never on one, has no path and does not move.
namespace UnityEngine.AI
{
    public partial class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool isStopped { get; set; }
        public bool isOnNavMesh => false;
        public bool pathPending => false;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathInvalid;
        public float remainingDistance => 0f;
        public Vector3 velocity { get; set; }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            path.ClearCorners();
            return false;
        }
        public bool SetPath(NavMeshPath path) => false;
        public void ResetPath() { }
    }
}
