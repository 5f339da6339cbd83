// Stand-in for the engine: RaycastHit, written from the game's calls. Filled by a collider's own Raycast.
namespace UnityEngine
{
    public partial struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }
}
