// Stand-in for the engine: Collision and ContactPoint, written from the game's calls. The physics step builds one
// for each OnCollision message: the other collider and the contact it measured.
namespace UnityEngine
{
    public partial struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float separation { get; internal set; }
    }

    public partial class Collision
    {
        internal ContactPoint[] m_Contacts = new ContactPoint[0];

        public Collider collider { get; internal set; }
        public ContactPoint[] contacts => (ContactPoint[])m_Contacts.Clone();
    }
}
