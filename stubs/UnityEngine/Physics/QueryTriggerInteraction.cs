// Stands in for the Unity engine: QueryTriggerInteraction, whether physics queries report trigger colliders.
namespace UnityEngine
{
    /// <summary>UseGlobal behaves as Collide (Unity's default of queries hitting triggers).</summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }
}
