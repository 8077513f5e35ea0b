// Stands in for the Unity engine: ContactPoint, one point where two colliders touch.
namespace UnityEngine
{
    public struct ContactPoint
    {
        internal ContactPoint(Vector3 point, Vector3 normal)
        {
            this.point = point;
            this.normal = normal;
        }

        public Vector3 point { get; }

        /// <summary>Points from the other collider toward the one receiving the message.</summary>
        public Vector3 normal { get; }
    }
}
