// Stand-in for the engine: navigation queries, written from the game's calls. The engine bakes its navmesh from the
// scene's static ground; here it is read from the colliders as they stand: a spot is on the navmesh on top of a solid
// (not trigger) collider that no Rigidbody carries, sloped under 45 degrees. A walk goes straight over that ground in
// short strides while no stride climbs or drops more than a short step and nothing solid stands across it.
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public sealed partial class NavMeshPath
    {
        internal Vector3[] m_Corners = new Vector3[0];

        public Vector3[] corners => (Vector3[])m_Corners.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public void ClearCorners()
        {
            m_Corners = new Vector3[0];
            status = NavMeshPathStatus.PathInvalid;
        }
    }

    public static partial class NavMesh
    {
        public const int AllAreas = -1;
        internal const float Climb = 0.5f;
        const float Stride = 0.25f;
        static readonly float flattest = Mathf.Cos(45f * Mathf.Deg2Rad);

        static bool Static(Collider collider) => !collider.attachedRigidbody;

        // The navmesh spot straight above or below the point, nearest to it within reach.
        internal static bool Ground(Vector3 point, float reach, out Vector3 ground)
        {
            ground = point;
            float best = float.PositiveInfinity;
            foreach (var hit in Physics.RaycastAll(point + Vector3.up * reach, Vector3.down, reach * 2f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
                if (Static(hit.collider) && hit.normal.y > flattest && Mathf.Abs(hit.point.y - point.y) < best)
                {
                    best = Mathf.Abs(hit.point.y - point.y);
                    ground = hit.point;
                }
            return best <= reach;
        }

        // Walks from a navmesh spot towards the target's place; end is where the ground last held.
        static bool Walk(Vector3 start, Vector3 target, out Vector3 end)
        {
            end = start;
            Vector3 flat = target - start;
            flat.y = 0f;
            float length = flat.magnitude;
            for (float done = 0f; done < length;)
            {
                done = Mathf.Min(done + Stride, length);
                Vector3 probe = start + flat * (done / length);
                probe.y = end.y;
                if (!Ground(probe, Climb, out var next)) return false;
                Vector3 from = end + Vector3.up * Climb, to = next + Vector3.up * Climb;
                if (Physics.RaycastAll(from, to - from, (to - from).magnitude, Physics.AllLayers, QueryTriggerInteraction.Ignore).Any(hit => Static(hit.collider))) return false;
                end = next;
            }
            return true;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            if (Ground(sourcePosition, maxDistance, out var ground))
            {
                hit = new NavMeshHit { position = ground, normal = Vector3.up, distance = Vector3.Distance(ground, sourcePosition), mask = 1, hit = true };
                return true;
            }
            hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
            return false;
        }

        // The path is the straight walk between the sampled ends: complete, or partial where the walk is cut.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            if (!Ground(sourcePosition, Climb, out var start) || !Ground(targetPosition, Climb, out var end)) return false;
            bool whole = Walk(start, end, out var reached);
            path.m_Corners = new[] { start, whole ? end : reached };
            path.status = whole ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        // True means blocked: the walk stops where the ground or the way ends (at once where no navmesh is under the source).
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            if (!Ground(sourcePosition, Climb, out var start))
            {
                hit = new NavMeshHit { position = sourcePosition, distance = 0f, hit = true };
                return true;
            }
            bool blocked = !Walk(start, targetPosition, out var end);
            hit = new NavMeshHit { position = end, normal = Vector3.up, distance = Vector3.Distance(start, end), mask = 1, hit = blocked };
            return blocked;
        }
    }
}
