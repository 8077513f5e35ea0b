// Stands in for the Unity engine: CollisionDetectionMode; every mode but Discrete sweeps fast bodies.
namespace UnityEngine
{
    public enum CollisionDetectionMode
    {
        Discrete = 0,
        Continuous = 1,
        ContinuousDynamic = 2,
        ContinuousSpeculative = 3
    }
}
