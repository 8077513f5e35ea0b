// Stands in for the Unity engine: NavMeshHit, the result of sampling the walkable ground.
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
        public float distance { get; internal set; }
        public bool hit { get; internal set; }
    }
}
