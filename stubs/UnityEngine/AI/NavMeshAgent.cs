// Stand-in for the engine: NavMeshAgent, written from the game's calls. The agent is on the navmesh where ground
// samples under it (NavMesh.cs); a path set on it is walked each frame after Update, at its speed, turning to face
// its way, until it is within its stopping distance of the last corner.
namespace UnityEngine.AI
{
    public partial class NavMeshAgent : Behaviour
    {
        Vector3[] corners;
        int corner;
        NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;

        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool isStopped { get; set; }
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.Ground(transform.position, NavMesh.Climb, out _);
        /// <summary>
        /// Always false in this stub; in Unity it is true while a requested path is still being
        /// computed.
        /// </summary>
        public bool pathPending => false;
        public NavMeshPathStatus pathStatus => status;
        public float remainingDistance
        {
            get
            {
                if (corners == null) return 0f;
                float distance = 0f;
                Vector3 from = transform.position;
                for (int i = corner; i < corners.Length; from = corners[i++]) distance += Vector3.Distance(from, corners[i]);
                return distance;
            }
        }
        public Vector3 velocity { get; set; }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => NavMesh.CalculatePath(transform.position, targetPosition, areaMask, path);

        public bool SetPath(NavMeshPath path)
        {
            if (!isOnNavMesh || path.status == NavMeshPathStatus.PathInvalid || path.m_Corners.Length == 0) return false;
            corners = path.corners;
            corner = 1;
            status = path.status;
            return true;
        }

        public void ResetPath()
        {
            corners = null;
            velocity = Vector3.zero;
        }

        // Run by the player loop after Update.
        internal static void StepAll(float deltaTime)
        {
            foreach (var agent in Object.FindObjectsByType<NavMeshAgent>(FindObjectsSortMode.None)) agent.Walk(deltaTime);
        }

        void Walk(float deltaTime)
        {
            if (!isActiveAndEnabled || isStopped || corners == null || deltaTime <= 0f) { velocity = Vector3.zero; return; }
            Vector3 start = transform.position, position = start;
            // The agent moves at full speed from the first frame; Unity's agent speeds up and
            // slows down by its acceleration.
            for (float left = speed * deltaTime; left > 0f && corner < corners.Length;)
            {
                if (position == corners[corner]) { corner++; continue; }
                float step = Mathf.Min(left, remainingDistance - stoppingDistance);
                Vector3 next = Vector3.MoveTowards(position, corners[corner], step);
                if (step <= 0f || next == position) break;
                left -= Vector3.Distance(position, next);
                transform.position = position = next;
            }
            if (NavMesh.Ground(position, NavMesh.Climb, out var ground)) transform.position = ground;
            velocity = (position - start) / deltaTime;
            Vector3 way = velocity;
            way.y = 0f;
            // Turns at a fixed 120 degrees a second; Unity's agent turns at its angularSpeed,
            // which defaults to 120.
            if (way.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(way), 120f * deltaTime);
        }
    }
}
