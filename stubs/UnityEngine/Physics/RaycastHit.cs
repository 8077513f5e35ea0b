// Stands in for the Unity engine: RaycastHit, what a ray or shape cast struck.
namespace UnityEngine
{
    public struct RaycastHit
    {
        private Collider hitCollider;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            hitCollider = collider;
            this.point = point;
            this.normal = normal;
            this.distance = distance;
        }

        public Collider collider => hitCollider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Rigidbody rigidbody => hitCollider != null ? hitCollider.attachedRigidbody : null;

        /// <summary>The Rigidbody's transform when the collider has one, else the collider's own.</summary>
        public Transform transform
        {
            get
            {
                Rigidbody body = rigidbody;
                if (body != null)
                {
                    return body.transform;
                }

                return hitCollider != null ? hitCollider.transform : null;
            }
        }
    }
}
