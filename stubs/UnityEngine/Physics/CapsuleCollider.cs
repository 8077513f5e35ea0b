// Stands in for the Unity engine: CapsuleCollider, a swept sphere along one local axis.
namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>0 = X, 1 = Y, 2 = Z axis of the object.</summary>
        public int direction { get; set; } = 1;

        /// <summary>Height scales with the chosen axis, radius with the larger of the other two axes.</summary>
        internal override bool TryGetWorldShape(out WorldShape shape)
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            int axis = direction < 0 || direction > 2 ? 1 : direction;
            float axisScale = Mathf.Abs(scale[axis]);
            float sideScale = MaxAbs(scale[(axis + 1) % 3], scale[(axis + 2) % 3]);
            float worldRadius = Mathf.Abs(radius) * sideScale;
            float worldHeight = Mathf.Max(worldRadius * 2f, Mathf.Abs(height) * axisScale);
            Vector3 localAxis = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
            Vector3 worldAxis = t.rotation * localAxis;
            Vector3 worldCenter = t.TransformPoint(center);
            float half = worldHeight * 0.5f - worldRadius;
            shape = WorldShape.Capsule(worldCenter + worldAxis * half, worldCenter - worldAxis * half, worldRadius);
            return true;
        }
    }
}
