// Stands in for the Unity engine: TerrainCollider, taken as endless flat ground at its object's height.
namespace UnityEngine
{
    /// <summary>Solid below the plane y = transform.position.y, endless in x and z.</summary>
    public class TerrainCollider : Collider
    {
        internal override bool TryGetWorldShape(out WorldShape shape)
        {
            shape = WorldShape.Ground(transform.position.y);
            return true;
        }
    }
}
