// Stands in for the Unity engine: SphereCollider, a ball around a local centre.
namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        /// <summary>The radius scales with the largest axis of the object's lossy scale.</summary>
        internal override bool TryGetWorldShape(out WorldShape shape)
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            float worldRadius = Mathf.Abs(radius) * MaxAbs(MaxAbs(scale.x, scale.y), scale.z);
            shape = WorldShape.Sphere(t.TransformPoint(center), worldRadius);
            return true;
        }
    }
}
