// Stands in for the Unity engine: NavMeshPath, the corners of a route over the walkable ground.
namespace UnityEngine.AI
{
    public sealed class NavMeshPath
    {
        private Vector3[] pathCorners = new Vector3[0];

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public Vector3[] corners => (Vector3[])pathCorners.Clone();

        internal void Set(Vector3[] points, NavMeshPathStatus pathStatus)
        {
            pathCorners = points;
            status = pathStatus;
        }
    }
}
