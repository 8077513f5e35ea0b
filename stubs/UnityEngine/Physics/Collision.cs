// Stands in for the Unity engine: Collision, what OnCollisionEnter/Stay/Exit receive about the other body.
namespace UnityEngine
{
    public class Collision
    {
        private readonly ContactPoint[] contactPoints;

        internal Collision(Collider other, Rigidbody otherBody, Vector3 relativeVelocity, ContactPoint[] contactPoints)
        {
            collider = other;
            rigidbody = otherBody;
            this.relativeVelocity = relativeVelocity;
            this.contactPoints = contactPoints ?? new ContactPoint[0];
        }

        public Collider collider { get; }
        public Rigidbody rigidbody { get; }

        /// <summary>The other body's velocity minus the receiver's.</summary>
        public Vector3 relativeVelocity { get; }

        /// <summary>The other Rigidbody's object when there is one, else the other collider's.</summary>
        public GameObject gameObject => rigidbody != null ? rigidbody.gameObject : collider != null ? collider.gameObject : null;

        public Transform transform => gameObject != null ? gameObject.transform : null;

        public int contactCount => contactPoints.Length;

        public ContactPoint[] contacts => (ContactPoint[])contactPoints.Clone();

        public ContactPoint GetContact(int index) => contactPoints[index];
    }
}
